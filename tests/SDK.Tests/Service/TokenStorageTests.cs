using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using SDK.Backend;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;
using SDK.Core;
using SDK.Core.DomainInfo;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Responses;
using SDK.Core.Token;
using SDK.Service.Model;
using Stubs.Backend;
using Xunit;

namespace SDK.Tests.Service;

/// <summary>
/// The backend stand-in on a free loopback port, for the whole class.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    public StandInFixture()
    {
        App = BackendStandIn.Start("http://127.0.0.1:0");
        Address = App.Urls.First().TrimEnd('/') + "/";
    }

    public WebApplication App { get; }

    public string Address { get; }

    public void Dispose()
    {
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
    }
}

public class TokenStorageTests : IClassFixture<StandInFixture>
{
    private const string Password = "secret-1";
    private readonly StandInFixture standIn;

    public TokenStorageTests(StandInFixture standIn)
    {
        this.standIn = standIn;
    }

    private static TokenStorage Storage(string address)
    {
        var storage = new TokenStorage(address, NullLogger<TokenStorage>.Instance);
        storage.Initialize("1.0.0");
        return storage;
    }

    private async Task<string> NewAccount()
    {
        var email = $"user-{Guid.NewGuid():N}@example.com";
        var signUp = await new ClientService(standIn.Address, "1.0.0")
            .SignUpAsync(new SignInParameters(email, Password, "device"));
        Assert.Equal(ResponseStatus.Ok, signUp.ResponseStatus);
        return email;
    }

    private async Task<TokenStorage> SignedIn()
    {
        var storage = Storage(standIn.Address);
        var email = await NewAccount();
        var response = await storage.SignInAsync(new AuthRequest(email, "device", AuthType.Password, Password));
        Assert.Equal(ResponseResult.SUCCESS, response.ResponseResult);
        return storage;
    }

    [Fact]
    public async Task SignInStoresTheSession()
    {
        var storage = Storage(standIn.Address);
        var email = await NewAccount();

        var response = await storage.SignInAsync(new AuthRequest(email, "device", AuthType.Password, Password));

        Assert.Equal(ResponseResult.SUCCESS, response.ResponseResult);
        Assert.Equal(email, response.Authorization!.Email);
        Assert.True(storage.IsSignedIn);
        Assert.Equal(response.Authorization.AccessToken, storage.AccessToken);
        Assert.False(string.IsNullOrEmpty(storage.RefreshToken));
        Assert.True(response.Authorization.ExpiredAt > DateTime.UtcNow);
    }

    [Fact]
    public async Task WrongPasswordGivesAnErrorAndNoSession()
    {
        var storage = Storage(standIn.Address);
        var email = await NewAccount();

        var response = await storage.SignInAsync(new AuthRequest(email, "device", AuthType.Password, "wrong"));

        Assert.Equal(ResponseResult.FAILURE, response.ResponseResult);
        Assert.Equal(HttpStatusCode.Unauthorized, response.Authorization!.StatusCode);
        Assert.Equal("invalid_credentials", response.Authorization.ErrorCode);
        Assert.False(storage.IsSignedIn);
        Assert.Null(storage.Authorization);
    }

    [Fact]
    public async Task RefreshRaisesAccessTokenUpdated()
    {
        var storage = await SignedIn();
        var oldToken = storage.AccessToken;
        UpdateAccessTokenEventArgs? raised = null;
        storage.AccessTokenUpdated += (_, e) => raised = e;

        var response = await storage.RefreshTokenAsync();

        Assert.Equal(ResponseResult.SUCCESS, response.ResponseResult);
        Assert.NotNull(raised);
        Assert.Equal(storage.AccessToken, raised!.Result!.AccessToken);
        Assert.NotEqual(oldToken, storage.AccessToken);
    }

    [Fact]
    public async Task RefusedTrialKeepsTheSession()
    {
        var storage = await SignedIn();
        var token = storage.AccessToken;

        var response = await storage.StartTrialAsync();

        Assert.Equal(ResponseResult.FAILURE, response.ResponseResult);
        Assert.Equal(HttpStatusCode.OK, response.Authorization!.StatusCode);
        Assert.Equal(token, storage.AccessToken);
    }

    [Fact]
    public async Task LogOutRaisesSignedOutAndEndsTheSession()
    {
        var storage = await SignedIn();
        SignOutEventArgs? raised = null;
        storage.SignedOut += (_, e) => raised = e;

        storage.LogOut(AuthorizationError.ANOTHER_PC);

        Assert.Equal(AuthorizationError.ANOTHER_PC, raised!.Reason);
        Assert.False(storage.IsSignedIn);
        Assert.Null(storage.RefreshToken);
    }

    [Fact]
    public async Task UnreachableBackendRaisesSocketErrorOccured()
    {
        var storage = Storage("http://127.0.0.1:1/");
        SocketErrorEventArgs? raised = null;
        storage.SocketErrorOccured += (_, e) => raised = e;

        var response = await storage.AuthorizeAsync(new AuthorizationRequest("user@example.com", "refresh"));

        Assert.Equal(ResponseResult.FAILURE, response.ResponseResult);
        Assert.Equal(SocketError.ConnectionRefused, raised!.SocketError);
        Assert.False(storage.IsSignedIn);
    }
}
