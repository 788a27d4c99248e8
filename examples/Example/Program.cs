// The one short example of SDK.Client and SDK.Backend: one command per public job, each printing
// what came back. Backend commands talk to PRIBELIO_BACKEND_ADDRESS (geoip to
// PRIBELIO_GEOIP_ADDRESS); tunnel commands talk to the node address they are given.
// Usage: dotnet run --project examples/Example -- COMMAND ARGS...

using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SDK.Backend;
using SDK.Backend.Parameters;
using SDK.Core;

const string AppVersion = "1.0.0";

// One installation id per machine, so tunnel-ping and tunnel-disconnect name the same
// installation as the tunnel-connect before them.
Guid installationId = new(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

var backend = new ClientService(GlobalSettings.BackendAddress, AppVersion);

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
            Commands:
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

static void Print(object response)
{
    Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented, new StringEnumConverter()));
}
