using System.Net;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
///     Allowed IP rule for Inbound/Outbound traffic on the Adapter.
///     Used with <see cref="Peer"/> to describe what can be sent/received.
/// </summary>
internal sealed class AllowedIP
{
    /// <summary>
    ///     Address to allow for the IP Rule.
    /// </summary>
    public IPAddress? Address { get; set; }

    /// <summary>
    ///     Subnet mask for the IP Rule.
    /// </summary>
    public byte Cidr { get; set; }
}
