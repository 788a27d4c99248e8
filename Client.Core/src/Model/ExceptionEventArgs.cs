/*
 * Event data pairing an exception with an error code that defaults, through CallerMemberName, to
 * the calling member's name.
 */
using System;
using System.Runtime.CompilerServices;

namespace Client.Core.Model
{
	internal sealed class ExceptionEventArgs : EventArgs
	{
		public ExceptionEventArgs(Exception ex, [CallerMemberName] string? errorCode = null)
		{
			Exception = ex;
			ErrorCode = errorCode;
		}

		public Exception Exception { get; }

		public string? ErrorCode { get; }
	}
}
