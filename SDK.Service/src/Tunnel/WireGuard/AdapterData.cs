/*
 * Holds a snapshot of the WireGuard service state plus its peers' summed traffic and latest
 * handshake.
 */
using SDK.Service.Interop.Win32;

namespace SDK.Service.Tunnel.WireGuard;

internal sealed class AdapterData
{
    internal long Tx { get; set; }

    internal long Rx { get; set; }

    internal DateTime HandshakeTime { get; set; }

    internal ServiceState ServiceState { get; set; }
}
