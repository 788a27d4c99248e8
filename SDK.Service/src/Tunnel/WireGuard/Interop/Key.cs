using System.Runtime.InteropServices;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
/// Stores a private or public key.
/// </summary>
internal sealed class Key
{
    private byte[] bytes;

    /// <summary>
    ///     Create a new Wireguard key from bytes.
    /// </summary>
    /// <param name="bytes">Key as bytes.</param>
    public Key(byte[] bytes)
    {
        this.Bytes = bytes;
    }

    /// <summary>
    ///     Create a new Wireguard key from unsafe memory block.
    /// </summary>
    /// <param name="bytes">Key as bytes.</param>
    public unsafe Key(byte* bytes)
    {
        // Copies exactly 32 bytes, so the pointer must address at least 32 readable bytes.
        this.bytes = new byte[32];
        Marshal.Copy(new IntPtr(bytes), this.bytes, 0, 32);
    }

    public byte[] Bytes
    {
        get
        {
            return this.bytes;
        }

        set
        {
            // The setter and the byte[] constructor enforce the 32-byte length. The array is
            // stored as given, so later writes to it change the key.
            if (value.Length != 32)
            {
                throw new ArgumentException("Keys must be 32 bytes");
            }

            this.bytes = value;
        }
    }

    /// <summary>
    /// Base64 of 32 bytes is 44 characters ending in "=".
    /// </summary>
    public override string ToString() => Convert.ToBase64String(this.bytes);
}
