/*
 * Sealed Message carrying a process id, two binary paths, an app version string and an
 * installation Guid, all set once by the constructor.
 */
using System;

namespace SDK.Core.IPC.Requests.Configuration;

public sealed record InitRequest : Message
{
    public InitRequest(int processId, string wireGuardBinPath, string cyretroBinPath, string appVersion, Guid installationUID)
    {
        ProcessId = processId;
        WireGuardBinPath = wireGuardBinPath;
        // The lowercase cyretroBinPath parameter fills the CyreTroBinPath property; init accessors
        // still let a with-expression change values on a copy.
        CyreTroBinPath = cyretroBinPath;
        AppVersion = appVersion;
        InstallationUID = installationUID;
    }
    public int ProcessId { get; init; }
    public string WireGuardBinPath { get; init; }
    public string CyreTroBinPath { get; init; }
    public string AppVersion { get; init; }
    public Guid InstallationUID { get; init; }
}
