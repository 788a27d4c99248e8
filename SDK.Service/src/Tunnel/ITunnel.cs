/*
 * Disposable tunnel contract: starting a VPN yields a launch result, and stopping takes a force
 * flag.
 */
using SDK.Core.IPC.Requests.VPN;
using System;
using System.Threading.Tasks;

namespace SDK.Service.Tunnel {
    internal interface ITunnel : IDisposable {
        Task<VpnProcessLaunchResult> StartVpn(StartVpnRequest request);
        Task StopVpn(bool force);
    }
}
