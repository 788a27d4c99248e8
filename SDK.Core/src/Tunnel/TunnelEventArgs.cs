namespace SDK.Core.Tunnel;

public class ConnectionStateChangedEventArgs : EventArgs
{
    public ConnectionStateChangedEventArgs(ConnectionState connectionState)
    {
        ConnectionState = connectionState;
    }

    public ConnectionState ConnectionState { get; }
}

public class TrafficChangedEventArgs : EventArgs
{
    public TrafficChangedEventArgs(long rx, long tx)
    {
        RX = rx;
        TX = tx;
    }

    public long RX { get; }

    public long TX { get; }
}

public class ErrorOccuredEventArgs : EventArgs
{
    public ErrorOccuredEventArgs(StatusCode status)
    {
        Status = status;
    }

    public StatusCode Status { get; }
}
