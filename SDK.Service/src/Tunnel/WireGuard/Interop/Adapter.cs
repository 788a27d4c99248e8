/*
 * Opens a native WireGuard adapter by name and copies its configuration into managed Interface,
 * Peer and AllowedIP objects. The driver returns one flat buffer: an interface header, then each
 * peer record, with each peer followed immediately by its allowed-IP records. GetConfiguration
 * walks that buffer with pointers, advancing past each record's trailing entries to reach the next
 * one. The native handle is freed by the finalizer.
 */
using Microsoft.Win32.SafeHandles;
using SDK.Service.Interop;
using SDK.Service.Interop.Win32;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
///     Instance of a WireGuard adapter on the system.
/// </summary>
internal sealed class Adapter
{
    /// <summary>
    /// Buffer size in bytes. It starts at 1024, the native call updates it by reference to the size
    /// it needs, and the value is kept so later reads start at the last size.
    /// </summary>
    private UInt32 lastGetGuess;
    private IntPtr handle;

    /// <summary>
    ///     Create a new Wireguard Adapter instance.
    /// </summary>
    /// <param name="name">Name of the interface.</param>
    public Adapter(string name)
    {
        this.lastGetGuess = 1024;
        // A zero handle means the open failed. The parameterless Win32Exception takes the last
        // Win32 error.
        this.handle = UnsafeNativeMethods.openAdapter(name);
        if (this.handle == IntPtr.Zero)
        {
            throw new Win32Exception();
        }
    }

    /// <summary>
    ///     Reads the adapter's interface and its peers. The buffer grows to the size the driver
    ///     asks for until the whole configuration fits.
    /// </summary>
    public unsafe Interface GetConfiguration()
    {
        const int ErrorMoreData = 234;
        byte[] bytes;
        // On a more-data failure the native call has raised lastGetGuess, so the next pass
        // allocates that larger buffer; any other error throws. For example, a 1024-byte buffer
        // against a 3000-byte configuration fails once, and the second pass allocates 3000 bytes.
        while (true)
        {
            bytes = new byte[this.lastGetGuess];
            if (UnsafeNativeMethods.getConfiguration(this.handle, bytes, ref this.lastGetGuess))
            {
                break;
            }

            if (Marshal.GetLastWin32Error() != ErrorMoreData)
            {
                throw new Win32Exception();
            }
        }

        var iface = new Interface();
        // Pinning keeps the array fixed in memory while raw pointers walk it.
        fixed (byte* start = bytes)
        {
            var ioctlIface = (IoctlInterface*)start;
            // Each field is copied only when its flag is set. Otherwise the key stays null and the
            // port stays 0.
            if ((ioctlIface->Flags & IoctlInterfaceFlags.HasPublicKey) != 0)
            {
                iface.PublicKey = new Key(ioctlIface->PublicKey);
            }

            if ((ioctlIface->Flags & IoctlInterfaceFlags.HasPrivateKey) != 0)
            {
                iface.PrivateKey = new Key(ioctlIface->PrivateKey);
            }

            if ((ioctlIface->Flags & IoctlInterfaceFlags.HasListenPort) != 0)
            {
                iface.ListenPort = ioctlIface->ListenPort;
            }

            var peers = new Peer[ioctlIface->PeersCount];
            // The first peer record sits directly after the interface header.
            var ioctlPeer = (IoctlPeer*)(start + sizeof(IoctlInterface));
            for (var i = 0; i < peers.Length; i++)
            {
                var peer = new Peer();
                if ((ioctlPeer->Flags & IoctlPeerFlags.HasPublicKey) != 0)
                {
                    peer.PublicKey = new Key(ioctlPeer->PublicKey);
                }

                if ((ioctlPeer->Flags & IoctlPeerFlags.HasPresharedKey) != 0)
                {
                    peer.PresharedKey = new Key(ioctlPeer->PresharedKey);
                }

                if ((ioctlPeer->Flags & IoctlPeerFlags.HasPersistentKeepalive) != 0)
                {
                    peer.PersistentKeepalive = ioctlPeer->PersistentKeepalive;
                }

                if ((ioctlPeer->Flags & IoctlPeerFlags.HasEndpoint) != 0)
                {
                    if (ioctlPeer->Endpoint.si_family == ADDRESS_FAMILY.AF_INET)
                    {
                        var ip = new ReadOnlySpan<byte>(ioctlPeer->Endpoint.Ipv4.sin_addr.bytes, 4);
                        // sin_port is in network byte order. The casts to short and back to ushort
                        // keep the 16 bits, so the bytes 0x1F,0x90 become 8080 on a little-endian
                        // host.
                        var port = (ushort)IPAddress.NetworkToHostOrder((short)ioctlPeer->Endpoint.Ipv4.sin_port);
                        peer.Endpoint = new IPEndPoint(new IPAddress(ip), port);
                    }
                    else if (ioctlPeer->Endpoint.si_family == ADDRESS_FAMILY.AF_INET6)
                    {
                        var ip = new ReadOnlySpan<byte>(ioctlPeer->Endpoint.Ipv6.sin6_addr.bytes, 16);
                        var port = (ushort)IPAddress.NetworkToHostOrder((short)ioctlPeer->Endpoint.Ipv6.sin6_port);
                        peer.Endpoint = new IPEndPoint(new IPAddress(ip), port);
                    }
                }

                peer.TxBytes = ioctlPeer->TxBytes;
                peer.RxBytes = ioctlPeer->RxBytes;
                // Zero means no handshake, so LastHandshake keeps DateTime.MinValue. Otherwise the
                // value is a FILETIME, counted in 100-ns ticks since 1601, read as UTC.
                if (ioctlPeer->LastHandshake != 0)
                {
                    peer.LastHandshake = DateTime.FromFileTimeUtc((long)ioctlPeer->LastHandshake);
                }

                var allowedIPs = new AllowedIP[ioctlPeer->AllowedIPsCount];
                // Allowed-IP records start right after the peer record. Families other than IPv4
                // and IPv6 leave Address null.
                var ioctlAllowedIP = (IoctlAllowedIP*)((byte*)ioctlPeer + sizeof(IoctlPeer));
                for (var j = 0; j < allowedIPs.Length; j++)
                {
                    var allowedIP = new AllowedIP { Cidr = ioctlAllowedIP->Cidr };
                    if (ioctlAllowedIP->AddressFamily == ADDRESS_FAMILY.AF_INET)
                    {
                        allowedIP.Address = new IPAddress(new ReadOnlySpan<byte>(ioctlAllowedIP->V4.bytes, 4));
                    }
                    else if (ioctlAllowedIP->AddressFamily == ADDRESS_FAMILY.AF_INET6)
                    {
                        allowedIP.Address = new IPAddress(new ReadOnlySpan<byte>(ioctlAllowedIP->V6.bytes, 16));
                    }

                    allowedIPs[j] = allowedIP;
                    ioctlAllowedIP++;
                }

                peer.AllowedIPs = allowedIPs;
                peers[i] = peer;
                // The next peer starts right after this peer's allowed IPs.
                ioctlPeer = (IoctlPeer*)ioctlAllowedIP;
            }

            iface.Peers = peers;
        }

        return iface;
    }

    /// <summary>
    /// Frees the native adapter handle when the object is collected.
    /// </summary>
    ~Adapter()
    {
        UnsafeNativeMethods.freeAdapter(this.handle);
        this.handle = IntPtr.Zero;
    }
}
