namespace SDK.Core.Tunnel;

public enum ConnectionState
{
    Unknown = 0,
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Waiting,
    Failed
}

/// <summary>
/// What a tunnel reports besides its state.
/// </summary>
public enum StatusCode
{
    None = 0,

    /// <summary>
    /// The account may not open this tunnel.
    /// </summary>
    TunnelError
}
