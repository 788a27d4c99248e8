using System;
using Newtonsoft.Json;

namespace SDK.Backend.Parameters;

/// <summary>
/// Body of the calls that act on an existing tunnel session: the installation and the session.
/// </summary>
public abstract class SessionParameters : AuthorizedRequest
{
    protected SessionParameters(string? accessToken, Guid installationId, Guid sessionId)
        : base(accessToken)
    {
        InstallationId = installationId;
        SessionId = sessionId;
    }

    [JsonProperty("installation_id")]
    public Guid InstallationId { get; set; }

    [JsonProperty("session_id")]
    public Guid SessionId { get; set; }
}
