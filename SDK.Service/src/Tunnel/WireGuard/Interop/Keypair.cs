using System.Diagnostics.CodeAnalysis;
using SDK.Service.Interop;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
///     Structure to store a set of matched Public and Private key's.
/// </summary>
internal sealed class Keypair
{
    /// <summary>
    ///     Create a new Wireguard key group.
    /// </summary>
    /// <param name="pub">The public key in Base64.</param>
    /// <param name="priv">The private key in Base64.</param>
    [SuppressMessage("Security", "S2743:Static fields should not be used in generic types", Justification = "SDK")]
    public Keypair(string pub, string priv)
    {
        // Stored as given, with no Base64 or length check.
        this.Public = pub;
        this.Private = priv;
    }

    /// <summary>
    ///     Public key for the Keypair.
    /// </summary>
    internal string Public { get; }

    /// <summary>
    ///     Private key for the Keypair.
    /// </summary>
    internal string Private { get; }

    /// <summary>
    /// The native call fills both 32-byte buffers. Each is returned as 44-character Base64, the
    /// form WireGuard configuration text uses.
    /// </summary>
    internal static Keypair Generate()
    {
        var publicKey = new byte[32];
        var privateKey = new byte[32];
        UnsafeNativeMethods.WireGuardGenerateKeypair(publicKey, privateKey);

        return new Keypair(Convert.ToBase64String(publicKey), Convert.ToBase64String(privateKey));
    }
}
