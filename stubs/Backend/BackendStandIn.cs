// Stand-in of the VPN account backend (stubs/Backend), not the real service: serves on loopback
// every endpoint of SDK.Backend's ClientServiceProxy and TunnelServiceProxy plus the GeoIp lookup,
// from the in-memory Store. Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// Tests start it in-process with BackendStandIn.Start(url).

using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Stubs.Backend;

public static class BackendStandIn
{
    /// <summary>
    /// snake_case both ways; the SDK reads names without regard to case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static void Main(string[] args)
    {
        Build(args, false).Run();
    }

    /// <summary>
    /// Builds and starts the stand-in on url (port 0 picks a free port); app.Urls then holds the
    /// address it listens on.
    /// </summary>
    public static WebApplication Start(string url)
    {
        WebApplication app = Build(new[] { "--urls", url }, true);
        app.Start();
        return app;
    }

    private static WebApplication Build(string[] args, bool quiet)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        if (quiet)
        {
            builder.Logging.ClearProviders();
        }

        builder.Services.AddSingleton(new Store(Store.Load()));
        WebApplication app = builder.Build();
        Store store = app.Services.GetRequiredService<Store>();

        app.MapPost("/api/client/signup", async (HttpRequest request) =>
        {
            var body = await ReadAsync<SignInBody>(request);
            if (body?.Email == null || body.Password == null)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "email and password are required");
            }

            return store.SignUp(body.Email, body.Password, out Account? account) switch
            {
                Outcome.Ok => SessionReply(store, account!, request, true),
                Outcome.Conflict => Error(HttpStatusCode.Conflict, "account_exists", "an account with this email exists"),
                _ => Error(HttpStatusCode.BadRequest, "invalid_request", "a valid email and a password are required"),
            };
        });

        app.MapPost("/api/client/signin", async (HttpRequest request) =>
        {
            var body = await ReadAsync<SignInBody>(request);
            if (body?.Email == null || body.Password == null)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "email and password are required");
            }

            Account? account = store.SignIn(body.Email, body.Password);
            return account == null
                ? Error(HttpStatusCode.Unauthorized, "invalid_credentials", "wrong email or password")
                : SessionReply(store, account, request, false);
        });

        app.MapPost("/api/client/token", async (HttpRequest request) =>
        {
            var body = await ReadAsync<TokenBody>(request);
            if (body?.Email == null || body.RefreshToken == null)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "email and refresh_token are required");
            }

            Account? account = store.Refresh(body.Email, body.RefreshToken);
            return account == null
                ? Error(HttpStatusCode.Unauthorized, "invalid_refresh_token", "the refresh token is unknown or used")
                : SessionReply(store, account, request, false);
        });

        app.MapGet("/api/client/locations", (HttpRequest request) =>
        {
            if (store.Authorize(request.Headers.Authorization) == null)
            {
                return Unauthorized();
            }

            string node = OwnAddress(request);
            return Results.Json(
                store.Data.Locations.Select(location => new { location.Id, location.Country, Nodes = new[] { node } }),
                Json);
        });

        app.MapGet("/api/client/credentials", (HttpRequest request) =>
        {
            Account? account = store.Authorize(request.Headers.Authorization);
            if (account == null)
            {
                return Unauthorized();
            }

            string? locationId = request.Query["location_id"];
            if (string.IsNullOrEmpty(locationId))
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "location_id is required");
            }

            Credentials? credentials = store.Credentials(account, locationId);
            return credentials == null
                ? Error(HttpStatusCode.NotFound, "location_not_found", locationId)
                : Results.Json(new[] { credentials }, Json);
        });

        app.MapPost("/api/client/support/request", async (HttpRequest request) =>
        {
            string? projectId = request.Query["project_id"];
            if (string.IsNullOrEmpty(projectId) || !request.HasFormContentType)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "project_id and a multipart form are required");
            }

            IFormCollection form = await request.ReadFormAsync();
            string email = form["email"].ToString();
            string message = form["message"].ToString();
            if (!email.Contains('@') || message.Length == 0)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "email and message are required");
            }

            IFormFile? file = form.Files.GetFile("attachment");
            byte[]? attachment = null;
            if (file != null)
            {
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                attachment = buffer.ToArray();
            }

            store.AddFeedback(new Feedback(
                projectId,
                form["name"].ToString(),
                email,
                form["installation_id"].ToString(),
                form["caption"].ToString(),
                message,
                form["platform"].ToString(),
                form["version"].ToString(),
                file?.FileName,
                file?.ContentType,
                attachment));
            return Ok();
        });

        app.MapGet("/api/client/product", (HttpRequest request) =>
        {
            if (store.Authorize(request.Headers.Authorization) == null)
            {
                return Unauthorized();
            }

            return Results.Json(Page(store.Data.Products, request), Json);
        });

        app.MapGet("/api/client/license-by-user", (HttpRequest request) =>
        {
            Account? account = store.Authorize(request.Headers.Authorization);
            return account == null
                ? Unauthorized()
                : Results.Json(Page(store.ActiveLicenses(account), request), Json);
        });

        app.MapPost("/api/client/apply-trial-license", (HttpRequest request) =>
        {
            Account? account = store.Authorize(request.Headers.Authorization);
            if (account == null)
            {
                return Unauthorized();
            }

            License? license = store.ApplyTrial(account);
            return license == null
                ? Error(HttpStatusCode.Forbidden, "trial_not_available", "no trial is available for this account")
                : Results.Json(new { License = license }, Json);
        });

        app.MapPost("/api/client/crashlog", async (HttpRequest request) =>
        {
            // The token is optional: a report may come before sign-in, but a token that is sent
            // must be valid.
            Account? account = null;
            if (!string.IsNullOrEmpty(request.Headers.Authorization))
            {
                account = store.Authorize(request.Headers.Authorization);
                if (account == null)
                {
                    return Unauthorized();
                }
            }

            var report = await ReadAsync<JsonObject>(request);
            if (report == null || report["message"] == null)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "a report with a message is required");
            }

            store.AddCrashReport(new CrashReport(account?.Email, report));
            return Ok();
        });

        app.MapGet("/api/client/geoip", (HttpContext context) =>
        {
            // The stand-in has no address-to-country table, so the country stays unknown.
            IPAddress? address = context.Connection.RemoteIpAddress;
            return Results.Json(new { Ip = Plain(address)?.ToString(), Country = (string?)null }, Json);
        });

        app.MapPost("/api/client/connect", async (HttpContext context) =>
        {
            Account? account = store.Authorize(context.Request.Headers.Authorization);
            if (account == null)
            {
                return Unauthorized();
            }

            var body = await ReadAsync<ConnectBody>(context.Request);
            if (body?.PublicKey == null || body.LocationId == null)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "public_key, location_id and session_id are required");
            }

            // The node is this stand-in, so the WireGuard endpoint is the address the request reached.
            IPAddress node = Plain(context.Connection.LocalIpAddress) ?? IPAddress.Loopback;
            return store.Connect(account, body.LocationId, body.PublicKey, body.InstallationId, body.SessionId, node, out JsonObject? info) switch
            {
                Outcome.Ok => Results.Json(new JsonObject { ["info_wireguard"] = info }, Json),
                Outcome.NotFound => Error(HttpStatusCode.NotFound, "location_not_found", body.LocationId),
                Outcome.Forbidden => Error(HttpStatusCode.Forbidden, "tunnel_not_allowed", "the account has no WireGuard entitlement"),
                Outcome.Conflict => Error(HttpStatusCode.Conflict, "session_conflict", "the session belongs elsewhere or the location is full"),
                _ => Error(HttpStatusCode.BadRequest, "invalid_request", "public_key must be a WireGuard key and session_id set"),
            };
        });

        app.MapPost("/api/client/ping", (HttpRequest request) =>
            SessionCall(store, request, (account, body) => store.Ping(account, body.InstallationId, body.SessionId)));

        app.MapPost("/api/client/disconnect", (HttpRequest request) =>
            SessionCall(store, request, (account, body) => store.Disconnect(account, body.InstallationId, body.SessionId)));

        // Stand-in only, for tests and manual runs: grants a licence for a product and/or makes
        // the trial available, as a paid order or a trial campaign would.
        app.MapPost("/stand-in/grant", async (HttpRequest request) =>
        {
            var body = await ReadAsync<GrantBody>(request);
            if (body?.Email == null)
            {
                return Error(HttpStatusCode.BadRequest, "invalid_request", "email is required");
            }

            return store.Grant(body.Email, body.ProductId, body.Trial) == Outcome.Ok
                ? Ok()
                : Error(HttpStatusCode.NotFound, "not_found", "unknown account or product");
        });

        return app;
    }

    private static async Task<IResult> SessionCall(Store store, HttpRequest request, Func<Account, SessionBody, bool> act)
    {
        Account? account = store.Authorize(request.Headers.Authorization);
        if (account == null)
        {
            return Unauthorized();
        }

        var body = await ReadAsync<SessionBody>(request);
        if (body == null)
        {
            return Error(HttpStatusCode.BadRequest, "invalid_request", "installation_id and session_id are required");
        }

        return act(account, body) ? Ok() : Error(HttpStatusCode.NotFound, "session_not_found", body.SessionId.ToString());
    }

    private static IResult SessionReply(Store store, Account account, HttpRequest request, bool isNewUser)
    {
        SessionTokens tokens = store.IssueTokens(account);
        return Results.Json(
            new
            {
                tokens.AccessToken,
                tokens.RefreshToken,
                tokens.ExpiredAt,
                account.Email,
                Entitlements = store.Entitlements(account),
                DiscoveryAddresses = new[] { OwnAddress(request) },
                IsTrialAvailable = store.IsTrialAvailable(account),
                IsNewUser = isNewUser,
            },
            Json);
    }

    /// <summary>
    /// The SDK sends JSON as text/plain, so the body is read whatever its content type.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpRequest request) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(request.Body, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IEnumerable<T> Page<T>(IEnumerable<T> items, HttpRequest request)
    {
        int offset = int.TryParse(request.Query["offset"], out int o) && o > 0 ? o : 0;
        int limit = int.TryParse(request.Query["limit"], out int l) && l > 0 ? l : 100;
        return items.Skip(offset).Take(limit);
    }

    private static string OwnAddress(HttpRequest request)
    {
        return $"{request.Scheme}://{request.Host}/";
    }

    private static IPAddress? Plain(IPAddress? address)
    {
        return address != null && address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    /// <summary>
    /// The SDK's empty-reply parser accepts exactly the JSON string "OK".
    /// </summary>
    private static IResult Ok()
    {
        return Results.Text("\"OK\"", "application/json");
    }

    private static IResult Unauthorized()
    {
        return Error(HttpStatusCode.Unauthorized, "unauthorized", "a valid bearer token is required");
    }

    /// <summary>
    /// Errors are always a JSON object, so the SDK keeps the HTTP status.
    /// </summary>
    private static IResult Error(HttpStatusCode status, string error, string details)
    {
        return Results.Json(new { Error = error, Details = details }, Json, statusCode: (int)status);
    }

    private sealed record SignInBody(string? Email, string? Password, string? DeviceId);

    private sealed record TokenBody(string? Email, string? RefreshToken);

    private sealed record ConnectBody(string? PublicKey, string? LocationId, Guid InstallationId, Guid SessionId);

    private sealed record SessionBody(Guid InstallationId, Guid SessionId);

    private sealed record GrantBody(string? Email, string? ProductId, bool Trial);
}
