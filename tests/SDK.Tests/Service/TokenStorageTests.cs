using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using SDK.Core;
using SDK.Core.DomainInfo;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Responses;
using SDK.Core.Token;
using SDK.Service.Model;
using SDK.Tests.Backend;
using Xunit;

namespace SDK.Tests.Service;

public class TokenStorageTests : IClassFixture<BackendFixture>
{
    private const string Password = BackendFixture.Password;
    private readonly BackendFixture standIn;

    public TokenStorageTests(BackendFixture standIn)
    {
        this.standIn = standIn;
    }

    private static TokenStorage Storage(string address)
    {
        var storage = new TokenStorage(address, NullLogger<TokenStorage>.Instance);
        storage.Initialize("1.0.0");
        return storage;
    }

    private async Task<string> NewAccount() => (await standIn.SignUp()).Email;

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
