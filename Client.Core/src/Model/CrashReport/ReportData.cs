namespace Client.Core.Model.CrashReport;

using Newtonsoft.Json;

/// <summary>
/// Report payload serialized with Newtonsoft.Json. The JsonProperty names are the wire field names,
/// so C# properties can be renamed but those strings cannot change without changing the payload.
/// Fields marked NullValueHandling.Ignore are left out of the JSON when null. The first group
/// (project through message) follows the serializer's own null handling instead. HttpStatus is
/// nullable so an unknown status is omitted rather than sent as 0. PlatformType is never null
/// unless set so, and defaults to "Windows". ErrorCode is JsonIgnore, so it never reaches the
/// payload. As a record, equality compares every property, including ErrorCode.
/// </summary>
internal sealed record ReportData {
    /// <summary>
    ///     Project identifier
    /// </summary>
    [JsonProperty("project")] 
    public string? Project { get; set; }

    /// <summary>
    ///     Environment name, typically prod, staging, local, CI
    /// </summary>
    [JsonProperty("environment")] 
    public string? Environment { get; set; }

    /// <summary>
    ///     Origin of the error, typically client or server
    /// </summary>
    [JsonProperty("platform_type")] 
    public string PlatformType { get; set; } = "Windows";

    /// <summary>
    ///     Version of software where the error occurred
    /// </summary>
    [JsonProperty("version")] 
    public string? Version { get; set; }

    /// <summary>
    ///     Affected account
    /// </summary>
    [JsonProperty("account")]
    public string? Account { get; set; }

    /// <summary>
    ///     Country code where error occurred
    /// </summary>
    [JsonProperty("country")]
    public string? Country { get; set; }

    /// <summary>
    ///     Error level typically debug, info, warning, error, fatal
    /// </summary>
    [JsonProperty("level")]
    public string? Level { get; set; }

    /// <summary>
    ///     Error message, should be unique. A maximum of 255 characters is recommended for data efficiency.
    /// </summary>
    [JsonProperty("message")]
    public string? Message { get; set; }
    
    /// <summary>
    ///     VPN Protocol
    /// </summary>
    [JsonProperty("tunnel", NullValueHandling = NullValueHandling.Ignore)]
    public string? Tunnel { get; set; }
    
    /// <summary>
    ///     City string where the client is running
    /// </summary>
    [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
    public string? Location { get; set; }
    
    /// <summary>
    ///     Node hostname this client is connected to
    /// </summary>
    [JsonProperty("node", NullValueHandling = NullValueHandling.Ignore)]
    public string? Node { get; set; }

    /// <summary>
    ///     URL request/response/uri failed against
    /// </summary>
    [JsonProperty("uri", NullValueHandling = NullValueHandling.Ignore)]
    public string? Uri { get; set; }

    /// <summary>
    ///     URL http status
    /// </summary>
    [JsonProperty("http_status", NullValueHandling = NullValueHandling.Ignore)]
    public int? HttpStatus { get; set; }
    
    /// <summary>
    ///     Request contents
    /// </summary>
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    public string? Request { get; set; }

    /// <summary>
    ///     Response contents
    /// </summary>
    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    public string? Response { get; set; }

    /// <summary>
    ///     Stack trace
    /// </summary>
    [JsonProperty("stack_trace", NullValueHandling = NullValueHandling.Ignore)]
    public string? StackTrace { get; set; }
    
    /// <summary>
    ///     Log file contents
    /// </summary>
    [JsonProperty("log_client", NullValueHandling = NullValueHandling.Ignore)]
    public string? LogClient { get; set; }
    
    /// <summary>
    ///     Log file contents
    /// </summary>
    [JsonProperty("log_service", NullValueHandling = NullValueHandling.Ignore)]
    public string? LogService { get; set; }
    
    /// <summary>
    ///     Log file contents
    /// </summary>
    [JsonProperty("log_tunnel", NullValueHandling = NullValueHandling.Ignore)]
    public string? LogTunnel { get; set; }
    
    /// <summary>
    ///     Error code if we use a <see cref="Exceptions.AbstractException"/>
    /// </summary>
    [JsonIgnore]
    public string? ErrorCode { get; set; }
}
