/*
 * Exception with a ReportError flag that is true only when passed to a constructor taking it;
 * every other constructor sets it false. It survives serialization because GetObjectData stores it
 * under "ReportError" and the private serialization constructor reads that same entry back.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Client.Core.Model
{
	[Serializable]
	public sealed class LocalizedException : Exception
	{
		public LocalizedException()
		{
			ReportError = false;
		}

		public LocalizedException(string message, bool reportError)
			: base(message)
		{
			ReportError = reportError;
		}

		public LocalizedException(string message, bool reportError, Exception innerException)
			: base(message, innerException)
		{
			ReportError = reportError;
		}

		public LocalizedException(string message)
			: base(message)
		{
			ReportError = false;
		}

		public LocalizedException(string message, Exception innerException)
			: base(message, innerException)
		{
			ReportError = false;
		}

		private LocalizedException(SerializationInfo serializationInfo, StreamingContext streamingContext) 
			: base(serializationInfo, streamingContext)
		{
			// GetBoolean throws if the entry is missing, so serialized data lacking the
			// "ReportError" entry cannot be read back.
			ReportError = serializationInfo.GetBoolean("ReportError");
		}

		public bool ReportError { get; }

		/// <summary>
		/// Writes the "ReportError" entry that the deserialization constructor reads.
		/// </summary>
		[Obsolete(DiagnosticId = "SYSLIB0051")]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ReportError", ReportError);
		}
	}
}
