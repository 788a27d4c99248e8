/*
 * Sealed Message with no data; Empty exposes one shared instance for reuse.
 */
namespace SDK.Core.IPC.Requests.VPN;

public sealed record StopVpnRequest : Message
{
    public static StopVpnRequest Empty { get; } = new();
}
