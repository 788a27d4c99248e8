namespace SDK.Core;

/// <summary>
/// Settings shared by the desktop app and the service.
/// </summary>
public static class GlobalSettings
{
    public const string AppName = "PribeLio";

    public const string Build = "RELEASE";

    public const string DeeplinkProtocolName = "pribelio";

    public const string Domain = "https://pribelio.example/";

    public const string ProjectId = "pribelio-windows";

    public const string SupportEmail = "support@pribelio.example";

    public const string RegistryCurrentUserSubKeyPath = @"Software\" + AppName;

    public const string WireguardServiceName = AppName + "Tunnel";

    public const string CyreTroCommandPipeName = AppName + ".CyreTro.Command";

    public const string CyreTroCallbackPipeName = AppName + ".CyreTro.Callback";

    /// <summary>
    /// Loopback port of the service's command server.
    /// </summary>
    public const int CommandPort = 48210;

    /// <summary>
    /// Loopback port of the service's callback server.
    /// </summary>
    public const int CallbacksPort = 48211;

    public static string ProgramDataDirectoryPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppName);

    /// <summary>
    /// The VPN account backend; PRIBELIO_BACKEND_ADDRESS points it elsewhere.
    /// </summary>
    public static string BackendAddress { get; } =
        Environment.GetEnvironmentVariable("PRIBELIO_BACKEND_ADDRESS") is { Length: > 0 } address
            ? address
            : "https://api.pribelio.example/";
}
