using System.Runtime.InteropServices;

namespace SDK.Service.Interop.Win32;

internal enum ADDRESS_FAMILY : ushort
{
    AF_INET = 2,
    AF_INET6 = 23,
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct IN_ADDR
{
    public fixed byte bytes[4];
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct IN6_ADDR
{
    public fixed byte bytes[16];
}

/// <summary>
/// sockaddr_in; the port is in network byte order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SOCKADDR_IN
{
    public ADDRESS_FAMILY sin_family;
    public ushort sin_port;
    public IN_ADDR sin_addr;
    public fixed byte sin_zero[8];
}

/// <summary>
/// sockaddr_in6; the port is in network byte order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SOCKADDR_IN6
{
    public ADDRESS_FAMILY sin6_family;
    public ushort sin6_port;
    public uint sin6_flowinfo;
    public IN6_ADDR sin6_addr;
    public uint sin6_scope_id;
}

/// <summary>
/// SOCKADDR_INET: the family field tells which of the two addresses is set.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct SOCKADDR_INET
{
    [FieldOffset(0)]
    public SOCKADDR_IN Ipv4;

    [FieldOffset(0)]
    public SOCKADDR_IN6 Ipv6;

    [FieldOffset(0)]
    public ADDRESS_FAMILY si_family;
}
