/*
 * Exception carrying a machine-readable error code and the log level to report it at; the base
 * message joins them, so code "E1" and message "failed" give "E1: failed".
 */
namespace Client.Core.Model.CrashReport
{
    using System;
    using JetBrains.Annotations;
    using Microsoft.Extensions.Logging;

    [PublicAPI]
    internal sealed class CrashReportException : Exception
    {
        public CrashReportException(LogLevel level, string errorCode, string message) : base(errorCode + ": " + message)
        {
            this.ErrorCode = errorCode;
            this.Level = level;
        }

        /// <summary>
        /// Same as above, but also keeps the causing exception as InnerException.
        /// </summary>
        public CrashReportException(LogLevel level, string errorCode, string message, Exception innerException) : base(errorCode + ": " + message, innerException)
        {
            this.ErrorCode = errorCode;
            this.Level = level;
        }

        public LogLevel Level { get; }

        public string ErrorCode { get; }
    }
}
