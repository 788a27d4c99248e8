// Stand-in of the VPN account backend (stubs/Backend), not the real service: the in-memory state
// behind its endpoints (accounts, tokens, licences, tunnel sessions, feedback, crash reports).
// Billing stays unpaid: an account has no licence and no trial until Grant is called.

using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Backend;

public sealed record LocationData(string Id, string Country);

public sealed record ProductData(string Id, string Name, List<string> Protocols, int Days);

public sealed record StandInData(List<LocationData> Locations, List<ProductData> Products, ProductData Trial);

public sealed record License(string Id, string ProductId, DateTime ExpiredAt);

public sealed record Credentials(string Username, string Password);

public sealed record Feedback(
    string ProjectId,
    string Name,
    string Email,
    string InstallationId,
    string Caption,
    string Message,
    string Platform,
    string Version,
    string? AttachmentName,
    string? AttachmentType,
    byte[]? Attachment);

public sealed record CrashReport(string? Account, JsonObject Report);

public sealed record Session(Guid Id, Guid InstallationId, string Email, string LocationId, string PublicKey, string TunnelAddress);

public sealed record SessionTokens(string AccessToken, string RefreshToken, DateTime ExpiredAt);

public sealed class Account
{
    public Account(string email, byte[] salt, byte[] passwordHash)
    {
        Email = email;
        Salt = salt;
        PasswordHash = passwordHash;
    }

    public string Email { get; }

    public byte[] Salt { get; }

    public byte[] PasswordHash { get; }

    public List<License> Licenses { get; } = new();

    public Dictionary<string, Credentials> Credentials { get; } = new();

    public bool TrialAvailable { get; set; }
}

public enum Outcome
{
    Ok,
    BadRequest,
    Unauthorized,
    Forbidden,
    NotFound,
    Conflict,
}

/// <summary>
/// All state of the stand-in, guarded by one lock.
/// </summary>
public sealed class Store
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

    private const int WireGuardPort = 51820;

    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Email, DateTime ExpiredAt)> accessTokens = new();
    private readonly Dictionary<string, string> refreshTokens = new();
    private readonly Dictionary<Guid, Session> sessions = new();
    private readonly Dictionary<string, string> serverKeys = new();
    private readonly List<Feedback> feedbacks = new();
    private readonly List<CrashReport> crashReports = new();

    public Store(StandInData data)
    {
        Data = data;
        // Each location's node has a WireGuard key pair of its own; only the public half is served.
        foreach (LocationData location in data.Locations)
        {
            serverKeys[location.Id] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }
    }

    public StandInData Data { get; }

    public IReadOnlyList<Feedback> Feedbacks
    {
        get
        {
            lock (gate)
            {
                return feedbacks.ToList();
            }
        }
    }

    public IReadOnlyList<CrashReport> CrashReports
    {
        get
        {
            lock (gate)
            {
                return crashReports.ToList();
            }
        }
    }

    public static StandInData Load()
    {
        using Stream stream = typeof(Store).Assembly.GetManifestResourceStream("data.json")
                              ?? throw new InvalidOperationException("data.json is not embedded.");
        return JsonSerializer.Deserialize<StandInData>(stream, BackendStandIn.Json)
               ?? throw new InvalidOperationException("data.json is empty.");
    }

    public Outcome SignUp(string email, string password, out Account? account)
    {
        account = null;
        if (!email.Contains('@') || password.Length == 0)
        {
            return Outcome.BadRequest;
        }

        lock (gate)
        {
            if (accounts.ContainsKey(email))
            {
                return Outcome.Conflict;
            }

            byte[] salt = RandomNumberGenerator.GetBytes(16);
            account = new Account(email, salt, Hash(password, salt));
            accounts.Add(email, account);
            return Outcome.Ok;
        }
    }

    public Account? SignIn(string email, string password)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(email, out Account? account))
            {
                return null;
            }

            return CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.PasswordHash) ? account : null;
        }
    }

    public SessionTokens IssueTokens(Account account)
    {
        lock (gate)
        {
            var tokens = new SessionTokens(NewToken(), NewToken(), DateTime.UtcNow.Add(AccessTokenLifetime));
            accessTokens[tokens.AccessToken] = (account.Email, tokens.ExpiredAt);
            refreshTokens[tokens.RefreshToken] = account.Email;
            return tokens;
        }
    }

    /// <summary>
    /// A refresh token is good for one exchange: it is dropped and a new pair issued.
    /// </summary>
    public Account? Refresh(string email, string refreshToken)
    {
        lock (gate)
        {
            if (!refreshTokens.TryGetValue(refreshToken, out string? owner)
                || !string.Equals(owner, email, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            refreshTokens.Remove(refreshToken);
            return accounts[owner];
        }
    }

    public Account? Authorize(string? authorization)
    {
        const string bearer = "Bearer ";
        if (authorization == null || !authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        lock (gate)
        {
            string token = authorization[bearer.Length..].Trim();
            if (!accessTokens.TryGetValue(token, out var entry))
            {
                return null;
            }

            if (entry.ExpiredAt <= DateTime.UtcNow)
            {
                accessTokens.Remove(token);
                return null;
            }

            return accounts[entry.Email];
        }
    }

    public IReadOnlyList<License> ActiveLicenses(Account account)
    {
        lock (gate)
        {
            return account.Licenses.Where(license => license.ExpiredAt > DateTime.UtcNow).ToList();
        }
    }

    /// <summary>
    /// The protocols of every product the account holds an active licence for.
    /// </summary>
    public IReadOnlyList<string> Entitlements(Account account)
    {
        return ActiveLicenses(account)
               .SelectMany(license => Product(license.ProductId)?.Protocols ?? new List<string>())
               .Distinct()
               .ToList();
    }

    public bool IsTrialAvailable(Account account)
    {
        lock (gate)
        {
            return account.TrialAvailable;
        }
    }

    public License? ApplyTrial(Account account)
    {
        lock (gate)
        {
            if (!account.TrialAvailable)
            {
                return null;
            }

            account.TrialAvailable = false;
            return AddLicense(account, Data.Trial);
        }
    }

    /// <summary>
    /// Stand-in only: what a paid order or the trial campaign would give an account.
    /// </summary>
    public Outcome Grant(string email, string? productId, bool trial)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(email, out Account? account))
            {
                return Outcome.NotFound;
            }

            if (productId != null)
            {
                ProductData? product = Product(productId);
                if (product == null)
                {
                    return Outcome.NotFound;
                }

                AddLicense(account, product);
            }

            account.TrialAvailable |= trial;
            return Outcome.Ok;
        }
    }

    public Credentials? Credentials(Account account, string locationId)
    {
        if (Location(locationId) == null)
        {
            return null;
        }

        lock (gate)
        {
            if (!account.Credentials.TryGetValue(locationId, out Credentials? credentials))
            {
                credentials = new Credentials(
                    $"{locationId}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}",
                    NewToken());
                account.Credentials.Add(locationId, credentials);
            }

            return credentials;
        }
    }

    public void AddFeedback(Feedback feedback)
    {
        lock (gate)
        {
            feedbacks.Add(feedback);
        }
    }

    public void AddCrashReport(CrashReport report)
    {
        lock (gate)
        {
            crashReports.Add(report);
        }
    }

    /// <summary>
    /// Opens a tunnel session (or re-keys the caller's own session with the same id) and gives it
    /// the lowest free address of the location's /24.
    /// </summary>
    public Outcome Connect(Account account, string locationId, string publicKey, Guid installationId, Guid sessionId, IPAddress nodeAddress, out JsonObject? info)
    {
        info = null;
        int index = Data.Locations.FindIndex(location => location.Id == locationId);
        if (index < 0)
        {
            return Outcome.NotFound;
        }

        if (!Entitlements(account).Contains("WireGuard"))
        {
            return Outcome.Forbidden;
        }

        if (!IsWireGuardKey(publicKey) || sessionId == Guid.Empty)
        {
            return Outcome.BadRequest;
        }

        string subnet = $"10.{8 + index}.0.";
        lock (gate)
        {
            string address;
            if (sessions.TryGetValue(sessionId, out Session? existing))
            {
                if (!string.Equals(existing.Email, account.Email, StringComparison.OrdinalIgnoreCase) || existing.LocationId != locationId)
                {
                    return Outcome.Conflict;
                }

                address = existing.TunnelAddress;
            }
            else
            {
                var used = sessions.Values.Where(session => session.LocationId == locationId).Select(session => session.TunnelAddress).ToHashSet();
                int host = Enumerable.Range(2, 253).FirstOrDefault(n => !used.Contains(subnet + n));
                if (host == 0)
                {
                    return Outcome.Conflict;
                }

                address = subnet + host;
            }

            sessions[sessionId] = new Session(sessionId, installationId, account.Email, locationId, publicKey, address);
            info = new JsonObject
            {
                ["dns"] = new JsonArray(subnet + "1"),
                ["tunnel_ipv4"] = address + "/32",
                ["server_public_key"] = serverKeys[locationId],
                ["server_ipv4"] = nodeAddress.ToString(),
                ["server_port"] = WireGuardPort,
                ["keep_alive"] = 25,
                ["ping_interval"] = 30,
            };
            return Outcome.Ok;
        }
    }

    public bool Ping(Account account, Guid installationId, Guid sessionId)
    {
        lock (gate)
        {
            return FindSession(account, installationId, sessionId) != null;
        }
    }

    public bool Disconnect(Account account, Guid installationId, Guid sessionId)
    {
        lock (gate)
        {
            Session? session = FindSession(account, installationId, sessionId);
            return session != null && sessions.Remove(session.Id);
        }
    }

    private static bool IsWireGuardKey(string key)
    {
        Span<byte> bytes = stackalloc byte[33];
        return Convert.TryFromBase64String(key, bytes, out int written) && written == 32;
    }

    private static byte[] Hash(string password, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
    }

    private static string NewToken()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private Session? FindSession(Account account, Guid installationId, Guid sessionId)
    {
        return sessions.TryGetValue(sessionId, out Session? session)
               && session.InstallationId == installationId
               && string.Equals(session.Email, account.Email, StringComparison.OrdinalIgnoreCase)
            ? session
            : null;
    }

    private License AddLicense(Account account, ProductData product)
    {
        var license = new License(Guid.NewGuid().ToString(), product.Id, DateTime.UtcNow.AddDays(product.Days));
        account.Licenses.Add(license);
        return license;
    }

    private ProductData? Product(string id)
    {
        return id == Data.Trial.Id ? Data.Trial : Data.Products.FirstOrDefault(product => product.Id == id);
    }

    private LocationData? Location(string id)
    {
        return Data.Locations.FirstOrDefault(location => location.Id == id);
    }
}
