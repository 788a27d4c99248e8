using System.Runtime.InteropServices;

namespace SDK.Service.Interop.Win32;

/// <summary>
/// SERVICE_STATUS. A struct, so a default value can be passed by reference and read back.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ServiceStatus
{
    public uint DWServiceType;
    public ServiceState DWCurrentState;
    public uint DWControlsAccepted;
    public uint DWWin32ExitCode;
    public uint DWServiceSpecificExitCode;
    public uint DWCheckPoint;
    public uint DWWaitHint;
}

/// <summary>
/// SERVICE_STATUS_PROCESS, read by QueryServiceStatusEx for the service's process id.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ServiceStatusProcess
{
    public uint DWServiceType;
    public ServiceState DWCurrentState;
    public uint DWControlsAccepted;
    public uint DWWin32ExitCode;
    public uint DWServiceSpecificExitCode;
    public uint DWCheckPoint;
    public uint DWWaitHint;
    public uint DWProcessId;
    public uint DWServiceFlags;
}

/// <summary>
/// SERVICE_DESCRIPTION.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct ServiceDescription
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string LPDescription;
}
