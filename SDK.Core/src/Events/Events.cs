/*
 * Defines immutable event records for a connection state change, an error status, a socket error
 * and a crash report. Each constructor stores its arguments in get-only or init properties. The
 * first three derive from Message, while CrashReportEvent stands alone.
 */
using Microsoft.Extensions.Logging;
using SDK.Core.Tunnel;
using System.Net.Sockets;

namespace SDK.Core.IPC.Events;

public sealed record ConnectionStateChangedEvent : Message
{
    public ConnectionStateChangedEvent(ConnectionState connectionState)
    {
        ConnectionState = connectionState;
    }

    public ConnectionState ConnectionState { get; }
}

public record ErrorOccuredEvent : Message
{
    public ErrorOccuredEvent(StatusCode status)
    {
        Status = status;
    }

    public StatusCode Status { get; }
}

public sealed record InternetConnectionErrorEvent : Message
{
    public InternetConnectionErrorEvent(SocketError error)
    {
        Error = error;
    }

    public SocketError Error { get; }
}

public record CrashReportEvent
{
    public CrashReportEvent(LogLevel level, string errorCode, string message, string stackTrace)
    {
        Level = level;
        ErrorCode = errorCode;
        Message = message;
        StackTrace = stackTrace;
    }

    public LogLevel Level { get; }

    /// <summary>
    /// ErrorCode, Message and StackTrace have init accessors, so an object initializer or a
    /// with-expression can replace them. Level has no setter and is set only by the constructor.
    /// </summary>
    public string ErrorCode { get; init; }

    public string Message { get; init; }

    public string StackTrace { get; init; }
}
