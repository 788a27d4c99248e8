using Newtonsoft.Json;

namespace SDK.Backend.Responses
{
    /// <summary>
    /// The caller's public address and its country (ISO 3166 alpha-2), as the GeoIp service sees it.
    /// </summary>
    public record GeoIpResponse : BackendResponse
    {
        [JsonProperty("ip")]
        public string? Ip { get; set; }

        [JsonProperty("country")]
        public string? Country { get; set; }
    }
}
