namespace SDK.Core.IPC;

/// <summary>
/// A higher value is a better protocol.
/// </summary>
public enum Protocol
{
    Auto = 0,
    SoftEther = Auto,
    IKev2,
    Elliptics,
    WireGuard
}
