namespace SDK.Service.Interop.Win32;

/// <summary>
/// SERVICE_STATUS.dwCurrentState values, plus two values of our own for a status that could not
/// be read (Unknown) and a service that does not exist (NotFound).
/// </summary>
internal enum ServiceState
{
    Unknown = -1,
    NotFound = 0,
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

[Flags]
internal enum ScmAccessRights : uint
{
    AllAccess = 0xF003F,
}

[Flags]
internal enum ServiceAccessRights : uint
{
    AllAccess = 0xF01FF,
}

internal enum ServiceType : uint
{
    Win32OwnProcess = 0x10,
}

internal enum ServiceStartType : uint
{
    Demand = 3,
}

internal enum ServiceError : uint
{
    Normal = 1,
}

/// <summary>
/// dwInfoLevel of ChangeServiceConfig2.
/// </summary>
internal enum ServiceConfigType : uint
{
    Description = 1,
    SidInfo = 5,
}

/// <summary>
/// SERVICE_SID_INFO holds only this value, so it is passed by reference in its place.
/// </summary>
internal enum ServiceSidType : uint
{
    Unrestricted = 1,
}

internal enum ServiceControl : uint
{
    Stop = 1,
}
