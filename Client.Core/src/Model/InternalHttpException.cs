/*
 * HttpRequestException subtype whose constructors pass the message, inner exception and optional
 * status code to the base; the four-argument constructor also keeps a Result string.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Client.Core.Model
{
	public class InternalHttpException : HttpRequestException
	{
		public InternalHttpException()
		{
		}

		public InternalHttpException(string message) : base(message)
		{ 
		}

		public InternalHttpException(string message, Exception inner) : base(message, inner)
		{
		}
		
		public InternalHttpException(string message, Exception inner, HttpStatusCode? statusCode) : base(message, inner, statusCode)
		{
		}
		
		public InternalHttpException(string message, Exception inner, HttpStatusCode statusCode, string result) : base(message, inner, statusCode)
		{
			Result = result;
		}

		/// <summary>
		/// Stays null unless the four-argument constructor set it.
		/// </summary>
		public string Result { get; private set; }
	}
}
