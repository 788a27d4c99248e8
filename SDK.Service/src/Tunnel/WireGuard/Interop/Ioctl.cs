using System.Runtime.InteropServices;
using SDK.Service.Interop.Win32;

namespace SDK.Service.Tunnel.Wireguard.Interop;

/// <summary>
/// WIREGUARD_INTERFACE_FLAG.
/// </summary>
[Flags]
internal enum IoctlInterfaceFlags : uint
{
    HasPublicKey = 1 << 0,
    HasPrivateKey = 1 << 1,
    HasListenPort = 1 << 2,
}

/// <summary>
/// WIREGUARD_PEER_FLAG.
/// </summary>
[Flags]
internal enum IoctlPeerFlags : uint
{
    HasPublicKey = 1 << 0,
    HasPresharedKey = 1 << 1,
    HasPersistentKeepalive = 1 << 2,
    HasEndpoint = 1 << 3,
}

/// <summary>
/// WIREGUARD_INTERFACE. WireGuardGetConfiguration writes one of these, then PeersCount times a
/// peer followed by its allowed IPs.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 80)]
internal unsafe struct IoctlInterface
{
    public IoctlInterfaceFlags Flags;
    public ushort ListenPort;
    public fixed byte PrivateKey[32];
    public fixed byte PublicKey[32];
    public uint PeersCount;
}

/// <summary>
/// WIREGUARD_PEER. LastHandshake is a FILETIME count, 0 when no handshake happened.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 136)]
internal unsafe struct IoctlPeer
{
    public IoctlPeerFlags Flags;
    public uint Reserved;
    public fixed byte PublicKey[32];
    public fixed byte PresharedKey[32];
    public ushort PersistentKeepalive;
    public SOCKADDR_INET Endpoint;
    public ulong TxBytes;
    public ulong RxBytes;
    public ulong LastHandshake;
    public uint AllowedIPsCount;
}

/// <summary>
/// WIREGUARD_ALLOWED_IP: V4 or V6 is set, as AddressFamily tells.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 8, Size = 24)]
internal struct IoctlAllowedIP
{
    [FieldOffset(0)]
    public IN_ADDR V4;

    [FieldOffset(0)]
    public IN6_ADDR V6;

    [FieldOffset(16)]
    public ADDRESS_FAMILY AddressFamily;

    [FieldOffset(18)]
    public byte Cidr;
}
