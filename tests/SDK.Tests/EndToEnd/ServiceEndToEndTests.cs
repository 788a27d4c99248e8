using System.Collections.ObjectModel;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using SDK.Backend;
using SDK.Backend.Parameters;
using SDK.Client;
using SDK.Client.IPC;
using SDK.Core;
using SDK.Core.DomainInfo;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.Tunnel;
using Stubs.Backend;
using Xunit;

namespace SDK.Tests.EndToEnd;

/// <summary>
/// The backend stand-in and the service's own start, for the whole class.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public ServiceFixture()
    {
        Backend = BackendStandIn.Start(GlobalSettings.BackendAddress);
        Service = SDK.Service.Program.CreateHost(Array.Empty<string>());
        Service.Start();
        WaitForCommandPort();
    }

    public WebApplication Backend { get; set; }

    public IHost Service { get; }

    public static ConnectConfiguration Configuration { get; } = new("wireguard", "cyretro", "1.0.0", Guid.NewGuid());

    /// <summary>
    /// The command server listens a moment after the host has started: the tests begin once it
    /// answers a handshake, or after a bounded wait.
    /// </summary>
    private static void WaitForCommandPort()
    {
        using var probe = new TcpVpnClient(NullLogger<TcpVpnClient>.Instance);
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (probe.Handshake().ResponseResult != ResponseResult.SUCCESS && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
    }

    public void Dispose()
    {
        Service.StopAsync().GetAwaiter().GetResult();
        Service.Dispose();
        Backend.StopAsync().GetAwaiter().GetResult();
    }
}

/// <summary>
/// Each test connects a client of its own, whose tunnel state starts Unknown once the link is up.
/// </summary>
public class ServiceEndToEndTests : IClassFixture<ServiceFixture>, IDisposable
{
    private const string Password = "secret-1";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly ServiceFixture fixture;
    private readonly TcpVpnClient client;

    public ServiceEndToEndTests(ServiceFixture fixture)
    {
        this.fixture = fixture;
        client = new TcpVpnClient(NullLogger<TcpVpnClient>.Instance);
        connected = client.ConnectAsync(ServiceFixture.Configuration);
    }

    private readonly Task<SDK.Core.IPC.Responses.AuthorizationResult> connected;

    public void Dispose() => client.Dispose();

    private async Task LinkUp()
    {
        await connected;
        var deadline = DateTime.UtcNow + Wait;
        while (client.IPCState != IPCState.Up && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.Equal(IPCState.Up, client.IPCState);
    }

    private static async Task<(string Email, string RefreshToken)> NewAccount()
    {
        var email = $"user-{Guid.NewGuid():N}@example.com";
        var backend = new ClientService(GlobalSettings.BackendAddress, "1.0.0");
        await backend.SignUpAsync(new SignInParameters(email, Password, "device"));
        var signIn = await backend.SignInAsync(new SignInParameters(email, Password, "device"));
        return (email, signIn.RefreshToken);
    }

    private async Task SignedIn()
    {
        await connected;
        var (email, _) = await NewAccount();
        var response = await client.SignInAsync(new AuthRequest(email, "device", AuthType.Password, Password));
        Assert.Equal(ResponseResult.SUCCESS, response.ResponseResult);
    }

    /// <summary>
    /// Waits for the first event that subscribe hands to its callback while act runs.
    /// </summary>
    private static async Task<T> NextEvent<T>(Action<Action<T>> subscribe, Action<Action<T>> unsubscribe, Func<Task> act)
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<T> handler = e => received.TrySetResult(e);
        subscribe(handler);
        try
        {
            await act();
            return await received.Task.WaitAsync(Wait);
        }
        finally
        {
            unsubscribe(handler);
        }
    }

    [Fact]
    public async Task ConnectOpensTheLinkTellsTheTunnelStateAndAnswersNoSession()
    {
        await LinkUp();
        var deadline = DateTime.UtcNow + Wait;
        while (client.ConnectionState == ConnectionState.Unknown && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.Equal(ConnectionState.Disconnected, client.ConnectionState);

        await client.SignOutAsync();

        Assert.Null(await client.ConnectAsync(ServiceFixture.Configuration));
    }

    [Fact]
    public async Task SignInThenRefreshSendsTheNewToken()
    {
        await connected;
        var (email, _) = await NewAccount();
        var signIn = await client.SignInAsync(new AuthRequest(email, "device", AuthType.Password, Password));
        Assert.Equal(ResponseResult.SUCCESS, signIn.ResponseResult);
        Assert.Equal(email, signIn.Authorization!.Email);

        EventHandler<SDK.Client.Events.UpdateAccessTokenEventArgs>? handler = null;
        var updated = await NextEvent<SDK.Client.Events.UpdateAccessTokenEventArgs>(
            h => client.AccessTokenUpdated += handler = (_, e) => h(e),
            _ => client.AccessTokenUpdated -= handler,
            () => client.RefreshTokenAsync());

        Assert.NotNull(updated.Authorization!.AccessToken);
        Assert.NotEqual(signIn.Authorization.AccessToken, updated.Authorization.AccessToken);
    }

    [Fact]
    public async Task WrongPasswordFailsAndLeavesNoSession()
    {
        await connected;
        await client.SignOutAsync();
        var (email, _) = await NewAccount();

        var response = await client.SignInAsync(new AuthRequest(email, "device", AuthType.Password, "wrong"));

        Assert.Equal(ResponseResult.FAILURE, response.ResponseResult);
        Assert.NotEqual(HttpStatusCode.OK, response.Authorization!.StatusCode);
        Assert.Null(await client.ConnectAsync(ServiceFixture.Configuration));
    }

    [Fact]
    public async Task AuthorizeByRefreshTokenOpensASession()
    {
        await connected;
        var (email, refreshToken) = await NewAccount();

        var response = await client.AuthorizeAsync(new AuthorizationRequest(email, refreshToken));

        Assert.Equal(ResponseResult.SUCCESS, response.ResponseResult);
        Assert.Equal(email, (await client.ConnectAsync(ServiceFixture.Configuration))!.Email);
    }

    [Fact]
    public async Task TrialIsRefusedWhileUnpaid()
    {
        await SignedIn();

        var response = await client.StartTrialAsync();

        Assert.Equal(ResponseResult.FAILURE, response.ResponseResult);
        Assert.Empty(response.Authorization!.Entitlements);
    }

    [Fact]
    public async Task StartVpnWhileSignedOutFails()
    {
        await connected;
        await client.SignOutAsync();

        var response = await client.StartVpnAsync(new StartVpnRequest(Protocol.WireGuard, new Collection<string> { GlobalSettings.BackendAddress }, "us", Guid.NewGuid(), false));

        Assert.Equal(ResponseResult.FAILURE, response.ResponseResult);
        Assert.False(response.IsSuccess);
    }

    [Fact]
    public async Task SignOutSendsTheSignOutEvent()
    {
        await SignedIn();

        EventHandler<SDK.Core.Token.SignOutEventArgs>? handler = null;
        await NextEvent<SDK.Core.Token.SignOutEventArgs>(
            h => client.SignedOut += handler = (_, e) => h(e),
            _ => client.SignedOut -= handler,
            () => client.SignOutAsync());
    }

    [Fact]
    public async Task BackendDownSendsAnInternetError()
    {
        await SignedIn();
        await fixture.Backend.StopAsync();
        try
        {
            EventHandler<SocketErrorEventArgs>? handler = null;
            var error = await NextEvent<SocketErrorEventArgs>(
                h => client.InternetConnectionErrorOccured += handler = (_, e) => h(e),
                _ => client.InternetConnectionErrorOccured -= handler,
                async () => Assert.Equal(ResponseResult.FAILURE, (await client.RefreshTokenAsync()).ResponseResult));

            Assert.NotEqual(System.Net.Sockets.SocketError.Success, error.SocketError);
        }
        finally
        {
            fixture.Backend = BackendStandIn.Start(GlobalSettings.BackendAddress);
        }
    }
}
