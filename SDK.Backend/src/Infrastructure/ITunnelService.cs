using System.Threading.Tasks;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;

namespace SDK.Backend.Infrastructure;

/// <summary>
/// The node calls of one tunnel session: Initialize with the node address, then connect, ping and
/// disconnect against that node.
/// </summary>
public interface ITunnelService
{
    void Initialize(string backendAddress);

    ConnectResponse Connect(ConnectParameters connectParameters);

    Task<ConnectResponse> ConnectAsync(ConnectParameters connectParameters);

    DisconnectResponse Disconnect(DisconnectParameters disconnectParameters);

    Task<DisconnectResponse> DisconnectAsync(DisconnectParameters disconnectParameters);

    PingResponse Ping(PingParameters pingParameters);

    Task<PingResponse> PingAsync(PingParameters pingParameters);
}
