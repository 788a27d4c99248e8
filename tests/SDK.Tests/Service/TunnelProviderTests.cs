using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.Tunnel;
using SDK.Service.Exceptions;
using SDK.Service.Model;
using SDK.Service.Tunnel;
using Xunit;

namespace SDK.Tests.Service;

public class TunnelProviderTests
{
    /// <summary>
    /// Stands for the Windows tunnels: reports Connecting, then the state the test gives.
    /// </summary>
    private sealed class TestTunnel : ITunnel
    {
        private readonly TunnelNotificationProxy proxy;

        public TestTunnel(TunnelNotificationProxy proxy)
        {
            this.proxy = proxy;
        }

        public TaskCompletionSource<ConnectionState> Outcome { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsDisposed { get; private set; }

        public async Task<VpnProcessLaunchResult> StartVpn(StartVpnRequest request)
        {
            proxy.SetState(ConnectionState.Connecting);
            var state = await Outcome.Task;
            proxy.SetState(state);
            return new VpnProcessLaunchResult(state == ConnectionState.Connected, 42);
        }

        public Task StopVpn(bool force)
        {
            proxy.SetState(ConnectionState.Disconnected);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    private readonly List<TestTunnel> tunnels = new();
    private readonly TunnelNotificationProxy proxy = new();
    private readonly TunnelProvider provider;

    public TunnelProviderTests()
    {
        var services = new ServiceCollection()
            .AddSingleton(proxy)
            .AddSingleton(new TokenStorage("http://127.0.0.1:1/", NullLogger<TokenStorage>.Instance))
            .AddTransient(sp =>
            {
                var tunnel = new TestTunnel(proxy);
                tunnels.Add(tunnel);
                return tunnel;
            })
            .AddLogging()
            .AddSingleton<TunnelProvider>()
            .BuildServiceProvider();
        provider = services.GetRequiredService<TunnelProvider>();
    }

    private static StartVpnRequest Request() =>
        new(Protocol.WireGuard, new Collection<string> { "http://127.0.0.1:1/" }, "loc", Guid.NewGuid(), false);

    [Fact]
    public async Task SecondStartIsRefusedWhileATunnelIsConnecting()
    {
        var first = provider.StartTunnelAsync<TestTunnel>(Request());
        Assert.Equal(ConnectionState.Connecting, proxy.ConnectionState);

        await Assert.ThrowsAsync<WireguardException>(() => provider.StartTunnelAsync<TestTunnel>(Request()));

        tunnels[0].Outcome.SetResult(ConnectionState.Connected);
        var result = await first;
        Assert.True(result.IsSuccess);
        Assert.Single(tunnels);
    }

    [Fact]
    public async Task TunnelIsReleasedOnDisconnectedAndANewOneMayStart()
    {
        var first = provider.StartTunnelAsync<TestTunnel>(Request());
        tunnels[0].Outcome.SetResult(ConnectionState.Connected);
        await first;

        await provider.StopTunnelAsync();

        Assert.True(tunnels[0].IsDisposed);
        var second = provider.StartTunnelAsync<TestTunnel>(Request());
        tunnels[1].Outcome.SetResult(ConnectionState.Connected);
        Assert.True((await second).IsSuccess);
        Assert.False(tunnels[1].IsDisposed);
    }

    [Fact]
    public async Task StopWithoutTunnelRaisesTheCurrentState()
    {
        var states = new List<ConnectionState>();
        proxy.StateChanged += (_, e) => states.Add(e.ConnectionState);

        await provider.StopTunnelAsync();

        Assert.Equal(new[] { ConnectionState.Disconnected }, states);
    }
}
