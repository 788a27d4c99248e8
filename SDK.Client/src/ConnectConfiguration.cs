/*
 * Holds the settings a client needs to connect: the paths of two binaries, an application version,
 * an installation identifier, and either a pair of pipe names or a pair of ports for a main and a
 * callback channel. Each constructor fills one transport choice, and the fields it skips keep
 * their defaults, so that choice's members read null.
 */
using System;

namespace SDK.Client;

public sealed record ConnectConfiguration
{
    private readonly string _mainPipeName;
    private readonly string _callbackPipeName;
    private readonly int? _mainPort;
    private readonly int? _callbackPort;
    private readonly string _wireGuardBinPath;
    private readonly string _cyretroBinPath;
    private readonly string _appVersion;
    private readonly Guid _installationUID;

    /// <summary>
    /// Sets no pipe names or ports, so all four transport members read null.
    /// </summary>
    public ConnectConfiguration(
        string wireGuardBinPath,
        string cyretroBinPath,
        string appVersion,
        Guid installationUID)
    {
        _wireGuardBinPath = wireGuardBinPath;
        _cyretroBinPath = cyretroBinPath;
        _appVersion = appVersion;
        InstallationUID = installationUID;
    }

    /// <summary>
    /// Internal overload for pipe transport; the ports stay null.
    /// </summary>
    internal ConnectConfiguration(
        string? mainPipeName,
        string? callbackPipeName,
        string wireGuardBinPath,
        string cyretroBinPath,
        string appVersion,
        Guid installationUID)
    {
        _mainPipeName = mainPipeName;
        _callbackPipeName = callbackPipeName;
        _wireGuardBinPath = wireGuardBinPath;
        _cyretroBinPath = cyretroBinPath;
        _appVersion = appVersion;
        InstallationUID = installationUID;
    }

    /// <summary>
    /// Internal overload for port transport; the pipe names stay null.
    /// </summary>
    internal ConnectConfiguration(
        int? mainPort,
        int? callbackPort,
        string wireGuardBinPath,
        string cyretroBinPath,
        string appVersion,
        Guid installationUID)
    {
        _mainPort = mainPort;
        _callbackPort = callbackPort;
        _wireGuardBinPath = wireGuardBinPath;
        _cyretroBinPath = cyretroBinPath;
        _appVersion = appVersion;
        InstallationUID = installationUID;
    }

    internal string? MainPipeName => _mainPipeName;
    
    internal string? CallbackPipeName => _callbackPipeName;
    
    internal int? MainPort => _mainPort;
    
    internal int? CallbackPort => _callbackPort;
    
    internal string WireGuardBinPath => _wireGuardBinPath;

    internal string CyreTroBinPath => _cyretroBinPath;

    internal string AppVersion => _appVersion;

    /// <summary>
    /// The init accessor lets a record with-expression copy the settings under a new identifier.
    /// </summary>
    internal Guid InstallationUID { get => _installationUID; init => _installationUID = value; }
}
