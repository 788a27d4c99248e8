using System.Collections.Generic;
using Newtonsoft.Json;

namespace SDK.Backend.Model.Response
{
    /// <summary>
    /// One VPN location: its id, its country (ISO 3166 alpha-2) and the absolute addresses of its
    /// nodes, which TunnelService is initialized with.
    /// </summary>
    public class Location
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("country")]
        public string Country { get; set; } = string.Empty;

        [JsonProperty("nodes")]
        public IList<string> Nodes { get; set; } = new List<string>();
    }
}
