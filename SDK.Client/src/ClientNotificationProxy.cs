using SDK.Client.IPC;
using SDK.Core.IPC.Events;
using SDK.Core.Tunnel;
using System.Diagnostics;

namespace SDK.Client;

/// <summary>
/// Caches tunnel, IPC and traffic state and raises change events only when a value actually
/// changes.
/// </summary>
internal sealed class ClientNotificationProxy
{
    public ClientNotificationProxy()
    {
        ConnectionState = ConnectionState.Disconnected;
        ExternalConnectionState = ConnectionState.Unknown;
        IPCState = IPCState.None;
    }

    // Summary:
    //     Tunnel or IPC was started or stopped.
    internal event EventHandler<IPCStateChangedEventArgs>? IPCStateChanged;

    // Summary:
    //     Tunnel was connected, reconnecting or disconnected.
    internal event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

    // Summary:
    //     Bytes sent or received.
    internal event EventHandler<TrafficChangedEventArgs>? TrafficChanged;

    internal ConnectionState ConnectionState { get; private set; }

    internal ConnectionState ExternalConnectionState { get; private set; }

    internal IPCState IPCState { get; private set; }

    internal long RX { get; private set; }

    internal long TX { get; private set; }

    // Summary:
    //     Updates the state in the GUI. State is changed from the control callbacks.
    //
    // Parameters:
    //   state:
    //     Current or error state.
    internal void SetIPCState(IPCState state)
    {
        if (state == IPCState)
        {
            return;
        }
        IPCState = state;
        // After any IPC change the tunnel state is unknown, and the counters restart at zero
        // without a TrafficChanged event.
        ConnectionState = ConnectionState.Unknown;
        RX = 0L;
        TX = 0L;
        this.IPCStateChanged?.Invoke(this, new IPCStateChangedEventArgs(IPCState));
    }

    // Summary:
    //     Updates the state in the GUI. State is changed from the pipe callback to the tunnel
    //     service control.
    //
    // Parameters:
    //   state:
    //     Current or error state.
    internal void SetConnectionState(ConnectionState state)
    {
        if (state == ConnectionState)
        {
            return;
        }

        ConnectionState = state;
        if (ConnectionState != ConnectionState.Connected)
        {
            // Any state other than Connected zeroes the counters, raising TrafficChanged only if
            // they were not already zero.
            SetTraffic(0L, 0L);
        }

        ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState));
    }

    // Summary:
    //     Updates the external state in the GUI
    //
    // Parameters:
    //   args:
    //     Current or error state.
    internal void SetConnectionStateExternal(ConnectionStateChangedEvent args)
    {
        ConnectionState connectionState = args.ConnectionState;
        Trace.WriteLine($"The service has changed its state: {connectionState}");
        // Stored before SetConnectionState so RaiseExternalState sees it; the trace line is
        // written even when nothing changes.
        ExternalConnectionState = connectionState;
        SetConnectionState(connectionState);
    }

    // Summary:
    //     Raises the connection state changed event for the client that called this method.
    internal void RaiseExternalState()
    {
        // When the cached and external states differ, replays the service's state to subscribers
        // without updating ConnectionState.
        if (ExternalConnectionState == ConnectionState)
        {
            return;
        }

        ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ExternalConnectionState));
    }

    // Summary:
    //     Updates the network traffic in the GUI.
    //
    // Parameters:
    //   rx:
    //     Bytes received.
    //
    //   tx:
    //     Bytes sent.
    internal void SetTraffic(long rx, long tx)
    {
        // A repeated pair is ignored, so subscribers see each distinct count once.
        if (rx == RX && tx == TX)
        {
            return;
        }
        RX = rx;
        TX = tx;
        TrafficChanged?.Invoke(this, new TrafficChangedEventArgs(RX, TX));
    }
}
