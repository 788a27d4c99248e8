/*
 * Carries a crash report's log level, error code and exception as event data, all three set by the
 * constructor.
 */
using Microsoft.Extensions.Logging;

namespace SDK.Core.IPC.Events;

public class CrashReportEventArgs : EventArgs
{
    public CrashReportEventArgs(LogLevel level, string errorCode, Exception exception)
    {
        Level = level;
        ErrorCode = errorCode;
        Exception = exception;
    }

    public LogLevel Level { get; }

    public string ErrorCode { get; init; }

    public Exception Exception { get; init; }
}
