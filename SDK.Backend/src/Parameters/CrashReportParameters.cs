using Newtonsoft.Json;

namespace SDK.Backend.Parameters;

/// <summary>
/// Crash report body. The fields and their JSON names are those of the client's report data; the
/// access token is optional, as a report may be sent before sign-in.
/// </summary>
public class CrashReportParameters : AuthorizedRequest
{
    public CrashReportParameters()
    {
    }

    public CrashReportParameters(string? accessToken)
        : base(accessToken)
    {
    }

    [JsonProperty("project")]
    public string? Project { get; set; }

    [JsonProperty("environment")]
    public string? Environment { get; set; }

    [JsonProperty("platform_type")]
    public string PlatformType { get; set; } = "Windows";

    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("account")]
    public string? Account { get; set; }

    [JsonProperty("country")]
    public string? Country { get; set; }

    [JsonProperty("level")]
    public string? Level { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("tunnel", NullValueHandling = NullValueHandling.Ignore)]
    public string? Tunnel { get; set; }

    [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
    public string? Location { get; set; }

    [JsonProperty("node", NullValueHandling = NullValueHandling.Ignore)]
    public string? Node { get; set; }

    [JsonProperty("uri", NullValueHandling = NullValueHandling.Ignore)]
    public string? Uri { get; set; }

    [JsonProperty("http_status", NullValueHandling = NullValueHandling.Ignore)]
    public int? HttpStatus { get; set; }

    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    public string? Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    public string? Response { get; set; }

    [JsonProperty("stack_trace", NullValueHandling = NullValueHandling.Ignore)]
    public string? StackTrace { get; set; }

    [JsonProperty("log_client", NullValueHandling = NullValueHandling.Ignore)]
    public string? LogClient { get; set; }

    [JsonProperty("log_service", NullValueHandling = NullValueHandling.Ignore)]
    public string? LogService { get; set; }

    [JsonProperty("log_tunnel", NullValueHandling = NullValueHandling.Ignore)]
    public string? LogTunnel { get; set; }
}
