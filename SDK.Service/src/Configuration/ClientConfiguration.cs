namespace SDK.Service.Configuration;

/// <summary>
/// What the client's InitRequest gives the service: its process id, where the tunnel binaries
/// are, its version and its installation id. Filled on every Init.
/// </summary>
internal sealed class ClientConfiguration
{
    public int ProcessId { get; set; }

    public string WireGuardBinPath { get; set; } = string.Empty;

    public string CyreTroBinPath { get; set; } = string.Empty;

    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// The client's InitRequest.InstallationUID.
    /// </summary>
    public Guid InstallationId { get; set; }
}
