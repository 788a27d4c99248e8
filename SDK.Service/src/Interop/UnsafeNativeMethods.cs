using System.Runtime.InteropServices;
using SDK.Service.Interop.Win32;

namespace SDK.Service.Interop;

/// <summary>
/// Windows calls of the service: the service manager (advapi32), library loading (kernel32), the
/// WireGuard adapter (wireguard.dll) and key generation (tunnel.dll).
/// </summary>
internal static class UnsafeNativeMethods
{
    private const string Advapi32 = "advapi32.dll";
    private const string Kernel32 = "kernel32.dll";
    private const string WireGuard = "wireguard.dll";
    private const string Tunnel = "tunnel.dll";

    // Service manager

    [DllImport(Advapi32, EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenSCManager(string? machineName, string? databaseName, ScmAccessRights desiredAccess);

    [DllImport(Advapi32, EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenService(IntPtr scManager, string serviceName, ServiceAccessRights desiredAccess);

    /// <summary>
    /// dependencies is a list of names each ending in NUL; marshalling adds the final NUL.
    /// </summary>
    [DllImport(Advapi32, EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateService(
        IntPtr scManager,
        string serviceName,
        string displayName,
        ServiceAccessRights desiredAccess,
        ServiceType serviceType,
        ServiceStartType startType,
        ServiceError errorControl,
        string binaryPathName,
        string? loadOrderGroup,
        IntPtr tagId,
        string? dependencies,
        string? serviceStartName,
        string? password);

    [DllImport(Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseServiceHandle(IntPtr serviceHandle);

    [DllImport(Advapi32, EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChangeServiceConfig2(IntPtr service, ServiceConfigType infoLevel, ref ServiceSidType info);

    [DllImport(Advapi32, EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChangeServiceConfig2(IntPtr service, ServiceConfigType infoLevel, ref ServiceDescription info);

    [DllImport(Advapi32, EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool StartService(
        IntPtr service,
        int numServiceArgs,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[]? serviceArgVectors);

    [DllImport(Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus serviceStatus);

    /// <summary>
    /// infoLevel 0 (SC_STATUS_PROCESS_INFO) fills a SERVICE_STATUS_PROCESS.
    /// </summary>
    [DllImport(Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceStatusEx(
        SafeHandle service,
        int infoLevel,
        ref ServiceStatusProcess buffer,
        int bufferSize,
        out int bytesNeeded);

    [DllImport(Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ControlService(IntPtr service, ServiceControl control, ref ServiceStatus serviceStatus);

    [DllImport(Advapi32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteService(IntPtr service);

    // Libraries

    [DllImport(Kernel32, EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeLoadLibrary LoadLibraryEx(string fileName, IntPtr file, uint flags);

    [DllImport(Kernel32, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool FreeLibrary(IntPtr module);

    // WireGuard

    [DllImport(WireGuard, EntryPoint = "WireGuardOpenAdapter", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr openAdapter([MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport(WireGuard, EntryPoint = "WireGuardCloseAdapter", CallingConvention = CallingConvention.StdCall)]
    internal static extern void freeAdapter(IntPtr adapter);

    /// <summary>
    /// Fails with ERROR_MORE_DATA and the needed size in bytes when the buffer is too small.
    /// </summary>
    [DllImport(WireGuard, EntryPoint = "WireGuardGetConfiguration", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool getConfiguration(IntPtr adapter, byte[] iface, ref uint bytes);

    [DllImport(Tunnel, EntryPoint = "WireGuardGenerateKeypair", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);
}
