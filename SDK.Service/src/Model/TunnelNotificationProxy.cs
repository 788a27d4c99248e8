using Microsoft.Extensions.Logging;
using SDK.Core.IPC.Events;
using SDK.Core.Tunnel;

namespace SDK.Service.Model;

/// <summary>
/// One place where the tunnels report state, traffic and errors, and where TunnelProvider and
/// PipeProvider listen. Handlers run on the reporting thread.
/// </summary>
internal sealed class TunnelNotificationProxy
{
    private volatile ConnectionState connectionState = ConnectionState.Disconnected;

    public event EventHandler<ConnectionStateChangedEventArgs>? StateChanged;

    public event EventHandler<TrafficChangedEventArgs>? TrafficChanged;

    public event EventHandler<ErrorOccuredEventArgs>? ErrorOccured;

    public event EventHandler<CrashReportEventArgs>? CrashReport;

    /// <summary>
    /// The last state given to SetState.
    /// </summary>
    public ConnectionState ConnectionState => connectionState;

    public void SetState(ConnectionState state)
    {
        connectionState = state;
        StateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(state));
    }

    public void RaiseCurrentState()
    {
        StateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(connectionState));
    }

    public void SetTraffic(long rx, long tx)
    {
        TrafficChanged?.Invoke(this, new TrafficChangedEventArgs(rx, tx));
    }

    /// <summary>
    /// A tunnel status reaches the client as ErrorOccured.
    /// </summary>
    public void SetStatus(StatusCode status)
    {
        ErrorOccured?.Invoke(this, new ErrorOccuredEventArgs(status));
    }

    /// <summary>
    /// An error the service logged reaches the client as a crash report.
    /// </summary>
    public void ReportCrash(LogLevel level, string errorCode, Exception exception)
    {
        CrashReport?.Invoke(this, new CrashReportEventArgs(level, errorCode, exception));
    }
}
