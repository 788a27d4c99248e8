using System;
using Newtonsoft.Json;

namespace SDK.Backend.Parameters;

/// <summary>
/// Connect body: the client's WireGuard public key, the location, the installation and the
/// session the node allocates a tunnel address for.
/// </summary>
public class ConnectParameters : AuthorizedRequest
{
    public ConnectParameters(string? accessToken, string publicKey, string locationId, Guid installationId, Guid sessionId)
        : base(accessToken)
    {
        PublicKey = publicKey;
        LocationId = locationId;
        InstallationId = installationId;
        SessionId = sessionId;
    }

    [JsonProperty("public_key")]
    public string PublicKey { get; set; }

    [JsonProperty("location_id")]
    public string LocationId { get; set; }

    [JsonProperty("installation_id")]
    public Guid InstallationId { get; set; }

    [JsonProperty("session_id")]
    public Guid SessionId { get; set; }
}
