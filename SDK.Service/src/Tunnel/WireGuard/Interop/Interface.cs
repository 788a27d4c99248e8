namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
///     Represents the configuration for the local side of the WireGuard tunnel.
///     Includes local configuration details and a list of the remote peers.
/// </summary>
internal sealed class Interface
{
    /// <summary>
    ///     Port on which the interface will listen for packets.
    /// </summary>
    public UInt16 ListenPort { get; set; }

    /// <summary>
    ///     Private key for the interface.
    /// </summary>
    public Key? PrivateKey { get; set; }

    /// <summary>
    ///     Getter for the public key of the interface.
    ///     Only valid after private key has been set.
    /// </summary>
    public Key? PublicKey { get; set; }

    /// <summary>
    ///     Gets or sets the peers.
    /// </summary>
    public Peer[]? Peers { get; set; }
}
