using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SDK.Backend;
using SDK.Backend.Model.Response;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;
using Stubs.Backend;
using Xunit;

namespace SDK.Tests.Backend;

/// <summary>
/// The backend stand-in on a free loopback port, with a ClientService pointed at it.
/// </summary>
public sealed class BackendFixture : IDisposable
{
    public const string Password = "secret-1";
    private const string GeoIpVariable = "PRIBELIO_GEOIP_ADDRESS";
    private readonly string? geoIpAddress = Environment.GetEnvironmentVariable(GeoIpVariable);

    public BackendFixture()
    {
        App = BackendStandIn.Start("http://127.0.0.1:0");
        Address = App.Urls.First().TrimEnd('/') + "/";
        Environment.SetEnvironmentVariable(GeoIpVariable, Address);
        Client = new ClientService(Address, "1.0.0");
    }

    public WebApplication App { get; }

    public string Address { get; }

    public ClientService Client { get; }

    public Store Store => App.Services.GetRequiredService<Store>();

    public async Task<SignInResponse> SignUp()
    {
        var response = await Client.SignUpAsync(new SignInParameters($"user-{Guid.NewGuid():N}@example.com", Password, "device"));
        Assert.Equal(ResponseStatus.Ok, response.ResponseStatus);
        return response;
    }

    /// <summary>
    /// The stand-in-only call that lifts the unpaid state of an account.
    /// </summary>
    public async Task Grant(string email, string? productId, bool trial)
    {
        using var http = new HttpClient();
        var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { email, product_id = productId, trial });
        using var response = await http.PostAsync(Address + "stand-in/grant", new StringContent(body));
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(GeoIpVariable, geoIpAddress);
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
    }
}

public class BackendJobsTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture backend;

    public BackendJobsTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    private ClientService Client => backend.Client;

    [Fact]
    public async Task SignUpThenSignIn()
    {
        var signUp = await backend.SignUp();
        Assert.True(signUp.IsNewUser);
        Assert.Empty(signUp.Entitlements);
        Assert.False(signUp.IsTrialAvailable);
        Assert.Equal(new[] { backend.Address }, signUp.DiscoveryAddresses);

        var signIn = await Client.SignInAsync(new SignInParameters(signUp.Email, BackendFixture.Password, "device"));
        Assert.Equal(ResponseStatus.Ok, signIn.ResponseStatus);
        Assert.False(signIn.IsNewUser);
        Assert.NotEqual(signUp.AccessToken, signIn.AccessToken);
        Assert.Equal(DateTimeKind.Utc, signIn.ExpiredAt.Kind);
        Assert.True(signIn.ExpiredAt > DateTime.UtcNow);

        var wrong = await Client.SignInAsync(new SignInParameters(signUp.Email, "wrong", "device"));
        Assert.Equal(ResponseStatus.Error, wrong.ResponseStatus);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Empty(wrong.AccessToken);
    }

    [Fact]
    public async Task TokenRefreshExchangesTheRefreshTokenOnce()
    {
        var session = await backend.SignUp();

        var refreshed = await Client.TokenAsync(new TokenParameters(session.Email, session.RefreshToken));
        Assert.Equal(ResponseStatus.Ok, refreshed.ResponseStatus);
        Assert.NotEqual(session.AccessToken, refreshed.AccessToken);
        Assert.NotEqual(session.RefreshToken, refreshed.RefreshToken);

        var reused = await Client.TokenAsync(new TokenParameters(session.Email, session.RefreshToken));
        Assert.Equal(HttpStatusCode.Unauthorized, reused.StatusCode);
    }

    [Fact]
    public async Task LocationsAndTheirCredentials()
    {
        var session = await backend.SignUp();

        var locations = await Client.LocationsAsync(session.AccessToken, "project");
        Assert.Equal(ResponseStatus.Ok, locations.ResponseStatus);
        Assert.Equal(new[] { "US", "DE", "NL", "GB" }, locations.Collection.Select(location => location.Country));
        Assert.All(locations.Collection, location => Assert.Equal(new[] { backend.Address }, location.Nodes));

        var location = locations.Collection.First();
        var first = await Client.CredentialsAsync(session.AccessToken, location, "project");
        var again = await Client.CredentialsAsync(new CredentialsParameters(session.AccessToken, location.Id, "project"));
        Assert.Equal(ResponseStatus.Ok, first.ResponseStatus);
        Assert.NotEmpty(Assert.Single(first.Collection).Password);
        Assert.Equal(first.Collection.Single().Username, again.Collection.Single().Username);

        var unknown = await Client.CredentialsAsync(new CredentialsParameters(session.AccessToken, "xx-0", "project"));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task ProductsOnSaleButNoLicencesWhileUnpaid()
    {
        var session = await backend.SignUp();
        var request = new AuthorizedRequest(session.AccessToken);

        var products = await Client.GetProductListAsync(request);
        Assert.Equal(ResponseStatus.Ok, products.ResponseStatus);
        Assert.Contains(products.Collection, product => product.Protocols.Contains("WireGuard"));

        var licenses = await Client.GetActiveLicensesAsync(request);
        Assert.Equal(ResponseStatus.Ok, licenses.ResponseStatus);
        Assert.Empty(licenses.Collection);
    }

    [Fact]
    public async Task TrialIsRefusedUntilGranted()
    {
        var session = await backend.SignUp();

        var refused = await Client.ApplyTrialAsync(new TrialRequest(session.AccessToken));
        Assert.Equal(ResponseStatus.Error, refused.ResponseStatus);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        await backend.Grant(session.Email, null, true);
        var trial = await Client.ApplyTrialAsync(new TrialRequest(session.AccessToken));
        Assert.Equal(ResponseStatus.Ok, trial.ResponseStatus);
        Assert.Equal("trial", trial.License!.ProductId);

        var refreshed = await Client.TokenAsync(new TokenParameters(session.Email, session.RefreshToken));
        Assert.Equal(new[] { "WireGuard" }, refreshed.Entitlements);
        Assert.False(refreshed.IsTrialAvailable);
    }

    [Fact]
    public async Task FeedbackAttachmentArrives()
    {
        var file = Path.Combine(Path.GetTempPath(), $"feedback-{Guid.NewGuid():N}.log");
        await File.WriteAllTextAsync(file, "log line");
        try
        {
            using var response = await Client.FeedbackAsync("project", "installation", "Subject", "It broke", "me@example.com", file);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
        finally
        {
            File.Delete(file);
        }

        var feedback = backend.Store.Feedbacks.Single(item => item.AttachmentName == Path.GetFileName(file));
        Assert.Equal(("project", "Subject", "It broke", "text/plain"), (feedback.ProjectId, feedback.Caption, feedback.Message, feedback.AttachmentType));
        Assert.Equal("log line", Encoding.UTF8.GetString(feedback.Attachment!));
    }

    [Fact]
    public async Task GeoIpAnswersTheCallersAddress()
    {
        var response = await Client.GeoIpAsync();

        Assert.Equal(ResponseStatus.Ok, response.ResponseStatus);
        Assert.Equal("127.0.0.1", response.Ip);
    }

    [Fact]
    public async Task CrashReportIsStored()
    {
        var message = $"crash {Guid.NewGuid():N}";

        var response = await Client.CrashReportAsync(new CrashReportParameters { Message = message, Level = "fatal" });

        Assert.Equal(ResponseStatus.Ok, response.ResponseStatus);
        var report = backend.Store.CrashReports.Single(item => (string?)item.Report["message"] == message);
        Assert.Equal("fatal", (string?)report.Report["level"]);
    }

    [Fact]
    public async Task TunnelConnectPingDisconnect()
    {
        var session = await backend.SignUp();
        var location = (await Client.LocationsAsync(session.AccessToken, "project")).Collection.First();
        var tunnel = new TunnelService("1.0.0");
        tunnel.Initialize(location.Nodes.First());
        var installationId = Guid.NewGuid();
        var sessionId = Guid.NewGuid();
        var connect = new ConnectParameters(session.AccessToken, Convert.ToBase64String(new byte[32]), location.Id, installationId, sessionId);

        var unpaid = await tunnel.ConnectAsync(connect);
        Assert.Equal(HttpStatusCode.Forbidden, unpaid.StatusCode);

        await backend.Grant(session.Email, "monthly", false);
        var connected = await tunnel.ConnectAsync(connect);
        Assert.Equal(HttpStatusCode.OK, connected.StatusCode);
        Assert.EndsWith("/32", connected.WireGuardConnectionInfo.TunnelIPv4);
        Assert.Equal("127.0.0.1", connected.WireGuardConnectionInfo.ServerIPv4);
        Assert.NotEmpty(connected.WireGuardConnectionInfo.DNS);

        var ping = await tunnel.PingAsync(new PingParameters(session.AccessToken, installationId, sessionId));
        Assert.Equal(ResponseStatus.Ok, ping.ResponseStatus);

        var disconnect = await tunnel.DisconnectAsync(new DisconnectParameters(session.AccessToken, installationId, sessionId));
        Assert.Equal(ResponseStatus.Ok, disconnect.ResponseStatus);

        var gone = await tunnel.PingAsync(new PingParameters(session.AccessToken, installationId, sessionId));
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }
}
