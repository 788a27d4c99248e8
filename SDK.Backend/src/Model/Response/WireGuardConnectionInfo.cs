using System.Collections.Generic;
using Newtonsoft.Json;

namespace SDK.Backend.Model.Response
{
    /// <summary>
    /// The WireGuard peer a node assigns to one session, as the connect reply carries it.
    /// </summary>
    public class WireGuardConnectionInfo
    {
        [JsonProperty("dns")]
        public IList<string> DNS { get; set; } = new List<string>();

        [JsonProperty("tunnel_ipv4")]
        public string TunnelIPv4 { get; set; } = string.Empty;

        [JsonProperty("server_public_key")]
        public string ServerPublicKey { get; set; } = string.Empty;

        [JsonProperty("server_ipv4")]
        public string ServerIPv4 { get; set; } = string.Empty;

        [JsonProperty("server_port")]
        public int ServerPort { get; set; }

        [JsonProperty("keep_alive")]
        public int KeepAlive { get; set; }

        /// <summary>
        /// Seconds between pings; 0 lets the tunnel use its default.
        /// </summary>
        [JsonProperty("ping_interval")]
        public int PingInterval { get; set; }
    }
}
