/*
 * Defines crash-report error identifiers as lowercase dotted strings that all begin with
 * "service.", with the CyreTro and Wireguard groups adding the tunnel name as their second
 * segment. Because each value is a const, it is copied into referencing code at compile time, so
 * editing a string changes what those call sites report only once they are rebuilt.
 */
namespace SDK.Service.Model.CrashReport;

internal static class ErrorCodes {
    internal const string Unknown = "service.unknown";
    internal const string RefreshTokenFailed = "service.refresh_token.failed";

    internal const string ForceStopFailed = "service.force_stop.failed";
    internal const string TunnelStopFailed = "service.tunnel_stop.failed";

    // CyreTro
    internal const string CyreTroCannotStartService = "service.cyretro.cannot_start_service";
    internal const string CyreTroCannotStopService = "service.cyretro.cannot_stop_service";

    /// <summary>
    /// The configure, connect and disconnect codes end at the operation segment, with no ".failed"
    /// outcome.
    /// </summary>
    internal const string CyreTroConfigureFailed = "service.cyretro.configure";
    internal const string CyreTroConnectFailed = "service.cyretro.connect";
    internal const string CyreTroStartVpnFailed = "service.cyretro.startvpn.failed";
    internal const string CyreTroStopVpnFailed = "service.cyretro.stopvpn.failed";
    internal const string CyreTroDisconnectFailed = "service.cyretro.disconnect";
    internal const string CyreTroAuthFailed = "service.cyretro.auth_failed";
    internal const string CyreTroNotAllowed = "service.cyretro.not_allowed";
    internal const string CyreTroServiceUnexpectedlyStopped = "service.cyretro.service_unexpectedly_stopped";
    internal const string CyreTroPipeCannotParse = "service.cyretro.pipe.cannot_parse";

    // Wireguard
    internal const string WireguardStartVpnFailed = "service.wireguard.startvpn.failed";
    /// <summary>
    /// Start failures under "startvpn" are split into failed, disconnected and timeout outcomes.
    /// </summary>
    internal const string WireguardStartVpnDisconnected = "service.wireguard.startvpn.disconnected";
    internal const string WireguardStartVpnTimeout = "service.wireguard.startvpn.timeout";

    internal const string WireguardStopVpnFailed = "service.wireguard.stopvpn.failed";
}
