using SDK.Core.IPC;
using SDK.Core.IPC.Attributes;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.IPC.Responses.VPN;
using SDK.Service.Tunnel;
using SDK.Service.Tunnel.CyreTro;
using SDK.Service.Tunnel.WireGuard;

namespace SDK.Service.IPC.Controllers;

/// <summary>
/// Starts and stops the tunnel: WireGuard for Protocol.WireGuard, CyreTro for every other
/// protocol.
/// </summary>
[Controller("VPN")]
internal sealed class VpnController : IController
{
    private readonly TunnelProvider tunnelProvider;

    public VpnController(TunnelProvider tunnelProvider)
    {
        this.tunnelProvider = tunnelProvider;
    }

    public ITopLevelMessage CreateMessage() => new VpnMessage();

    [Method("StartVpn")]
    public async Task<StartVpnResponse> StartVpn(StartVpnRequest request)
    {
        var result = request.Protocol == Protocol.WireGuard
            ? await tunnelProvider.StartTunnelAsync<WireguardTunnel>(request).ConfigureAwait(false)
            : await tunnelProvider.StartTunnelAsync<CyreTroTunnel>(request).ConfigureAwait(false);

        return new StartVpnResponse
        {
            IsSuccess = result.IsSuccess,
            VpnProcessId = result.VpnProcessId,
            ResponseResult = result.IsSuccess ? ResponseResult.SUCCESS : ResponseResult.FAILURE
        };
    }

    [Method("StopVpn")]
    public async Task<StopVpnResponse> StopVpn(StopVpnRequest request)
    {
        await tunnelProvider.StopTunnelAsync().ConfigureAwait(false);
        return new StopVpnResponse { IsSuccess = true };
    }

    private sealed class VpnMessage : ITopLevelMessage
    {
        public StartVpnResponse? StartVpn { get; set; }

        public StopVpnResponse? StopVpn { get; set; }

        public void Assign(string name, object value)
        {
            switch (name)
            {
                case nameof(StartVpn): StartVpn = (StartVpnResponse)value; break;
                case nameof(StopVpn): StopVpn = (StopVpnResponse)value; break;
            }
        }
    }
}
