using System.Net;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
///     Represents configuration for a remote side of the WireGuard tunnel.
///     Will only work with a private key is set on the local configuration.
/// </summary>
internal sealed class Peer
{
    /// <summary>
    ///     Gets or sets the public key.
    /// </summary>
    public Key? PublicKey { get; set; }

    /// <summary>
    ///     Gets or sets the pre shared key (PSK).
    ///     This can be null.
    /// </summary>
    public Key? PresharedKey { get; set; }

    /// <summary>
    ///     Gets or sets the persistent keepalive.
    /// </summary>
    public UInt16 PersistentKeepalive { get; set; }

    /// <summary>
    ///     Gets or sets the endpoint.
    /// </summary>
    public IPEndPoint? Endpoint { get; set; }

    /// <summary>
    /// Gets or sets the tx bytes.
    /// </summary>
    public UInt64 TxBytes { get; set; }

    /// <summary>
    /// Gets or sets the rx bytes.
    /// </summary>
    public UInt64 RxBytes { get; set; }

    /// <summary>
    /// Gets or sets the last handshake.
    /// </summary>
    public DateTime LastHandshake { get; set; }

    /// <summary>
    ///     Gets or sets the allowed ips.
    /// </summary>
    public AllowedIP[]? AllowedIPs { get; set; }
}
