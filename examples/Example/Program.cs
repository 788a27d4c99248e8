// The one short example of SDK.Client and SDK.Backend: one command per public job, each printing
// what came back. Service commands talk to the running service through TcpVpnClient and print the
// events that arrive; backend commands talk to PRIBELIO_BACKEND_ADDRESS (geoip to
// PRIBELIO_GEOIP_ADDRESS); tunnel commands talk to the node address they are given.
// Usage: dotnet run --project examples/Example -- COMMAND ARGS...

using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SDK.Backend;
using SDK.Backend.Parameters;
using Microsoft.Extensions.Logging.Abstractions;
using SDK.Client;
using SDK.Core;
using SDK.Core.DomainInfo;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.Configuration;
using SDK.Core.IPC.Requests.VPN;

const string AppVersion = "1.0.0";

// One installation id per machine, so tunnel-ping and tunnel-disconnect name the same
// installation as the tunnel-connect before them.
Guid installationId = new(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

var backend = new ClientService(GlobalSettings.BackendAddress, AppVersion);

string[] serviceCommands = ["connect", "signin", "authorize", "refresh", "trial", "start", "stop", "signout", "events"];
if (serviceCommands.Contains(args.FirstOrDefault()))
{
    using var client = new TcpVpnClient(NullLogger<TcpVpnClient>.Instance);
    client.IPCStateChanged += (_, e) => Console.WriteLine($"event: IPC {e.State}");
    client.ConnectionStateChanged += (_, e) => Console.WriteLine($"event: tunnel {e.ConnectionState}");
    client.TrafficChanged += (_, e) => Console.WriteLine($"event: traffic rx {e.RX} tx {e.TX}");
    client.AccessTokenUpdated += (_, e) => Console.WriteLine("event: access token " + JsonConvert.SerializeObject(e.Authorization));
    client.SignedOut += (_, e) => Console.WriteLine($"event: signed out ({e.Reason})");
    client.InternetConnectionErrorOccured += (_, e) => Console.WriteLine($"event: internet error {e.SocketError}");
    client.ErrorOccured += (_, e) => Console.WriteLine($"event: error {e.Status}");
    client.CrashReportRequested += (_, e) => Console.WriteLine($"event: crash report {e.ErrorCode} {e.Exception.Message}");

    // Connect sends Init, which every other command of the service needs first.
    var session = client.Connect(new ConnectConfiguration("wireguard.exe", "cyretro.exe", AppVersion, installationId));
    object? answer = args switch
    {
        ["connect"] => session,
        ["signin", var email, var password] => client.SignIn(new AuthRequest(email, Environment.MachineName, AuthType.Password, password)),
        ["authorize", var email, var refreshToken] => client.Authorize(new AuthorizationRequest(email, refreshToken)),
        ["refresh"] => client.RefreshToken(),
        ["trial"] => client.StartTrial(),
        ["start", var protocol, var location, .. var nodes] when nodes.Length > 0 => client.StartVpn(new StartVpnRequest(
            Enum.Parse<Protocol>(protocol, true), new(nodes.ToList()), location, Guid.NewGuid(), false)),
        ["stop"] => client.StopVpn(),
        ["signout"] => client.SignOut(),
        ["events", var seconds] => $"listened {int.Parse(seconds)} s",
        _ => null,
    };
    if (answer is null && args[0] != "connect")
    {
        Console.Error.WriteLine("Wrong arguments for " + args[0]);
        return 1;
    }

    Print(answer);
    // Events that the command caused arrive on the callback channel shortly after its answer.
    Thread.Sleep(TimeSpan.FromSeconds(args is ["events", var wait] ? int.Parse(wait) : 2));
    return 0;
}

switch (args.FirstOrDefault())
{
    case "signup" when args.Length == 3:
        Print(backend.SignUp(new SignInParameters(args[1], args[2], Environment.MachineName)));
        break;
    case "locations" when args.Length == 2:
        Print(backend.Locations(args[1], GlobalSettings.ProjectId));
        break;
    case "credentials" when args.Length == 3:
        Print(backend.Credentials(new CredentialsParameters(args[1], args[2], GlobalSettings.ProjectId)));
        break;
    case "products" when args.Length == 2:
        Print(backend.GetProductList(new AuthorizedRequest(args[1])));
        break;
    case "licenses" when args.Length == 2:
        Print(backend.GetActiveLicenses(new AuthorizedRequest(args[1])));
        break;
    case "feedback" when args.Length is 4 or 5:
        using (HttpResponseMessage response = backend.Feedback(
                   GlobalSettings.ProjectId, installationId.ToString(), args[2], args[3], args[1], args.ElementAtOrDefault(4)))
        {
            Console.WriteLine($"{(int)response.StatusCode} {response.ReasonPhrase}");
        }

        break;
    case "geoip" when args.Length == 1:
        Print(backend.GeoIp());
        break;
    case "crashreport" when args.Length == 2:
        Print(backend.CrashReport(new CrashReportParameters
        {
            Project = GlobalSettings.ProjectId,
            Version = AppVersion,
            Level = "error",
            Message = args[1],
        }));
        break;
    case "tunnel-connect" when args.Length == 4:
    {
        // A real client sends the public half of its WireGuard key pair; the example only shows
        // the exchange, so any 32-byte key will do.
        var sessionId = Guid.NewGuid();
        string publicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        Console.WriteLine($"session {sessionId}");
        Print(Tunnel(args[1]).Connect(new ConnectParameters(args[2], publicKey, args[3], installationId, sessionId)));
        break;
    }
    case "tunnel-ping" when args.Length == 4:
        Print(Tunnel(args[1]).Ping(new PingParameters(args[2], installationId, Guid.Parse(args[3]))));
        break;
    case "tunnel-disconnect" when args.Length == 4:
        Print(Tunnel(args[1]).Disconnect(new DisconnectParameters(args[2], installationId, Guid.Parse(args[3]))));
        break;
    default:
        Console.Error.WriteLine(
            """
            Commands against the service:
              connect | signin EMAIL PASSWORD | authorize EMAIL REFRESH_TOKEN | refresh | trial
              start PROTOCOL LOCATION NODE... | stop | signout | events SECONDS
            Commands against the backend:
              signup EMAIL PASSWORD | locations TOKEN | credentials TOKEN LOCATION | products TOKEN
              licenses TOKEN | feedback EMAIL SUBJECT MESSAGE [FILE] | geoip | crashreport MESSAGE
              tunnel-connect NODE TOKEN LOCATION | tunnel-ping NODE TOKEN SESSION | tunnel-disconnect NODE TOKEN SESSION
            """);
        return 1;
}

return 0;

static TunnelService Tunnel(string nodeAddress)
{
    var tunnel = new TunnelService(AppVersion);
    tunnel.Initialize(nodeAddress);
    return tunnel;
}

static void Print(object? response)
{
    Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented, new StringEnumConverter()));
}
