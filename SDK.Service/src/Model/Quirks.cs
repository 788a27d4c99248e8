namespace SDK.Service.Model;

/// <summary>
/// Switches that make the service act out faults for testing the client.
/// </summary>
internal static class Quirks
{
    /// <summary>
    /// When set, a tunnel start only walks each node through Waiting to Disconnected and fails.
    /// </summary>
    internal static bool EmulateConnectionFail { get; set; }
}
