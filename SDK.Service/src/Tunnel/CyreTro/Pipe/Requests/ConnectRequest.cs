using Newtonsoft.Json;
using SDK.Core.IPC;

namespace SDK.Service.Tunnel.CyreTro.Pipe.Requests {
    /// <summary>
    /// Asks the helper to connect to one node with the session's refresh token.
    /// </summary>
    internal sealed record ConnectRequest : RootMessage {
        // PROPERTIES
        [JsonProperty("command")]
        public string Command => "connect";

        [JsonProperty("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonProperty("server_url")]
        public string ServerUrl { get; set; }

        // METHODS
        public override void Assign(string name, object? value) {
            switch(name) {
                case nameof(RefreshToken):
                    RefreshToken = value?.ToString();
                    break;
                case nameof(ServerUrl):
                    ServerUrl = value?.ToString()!;
                    break;
            }
        }
    }
}
