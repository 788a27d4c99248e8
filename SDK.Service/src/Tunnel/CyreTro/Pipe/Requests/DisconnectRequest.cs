using Newtonsoft.Json;
using SDK.Core.IPC;

namespace SDK.Service.Tunnel.CyreTro.Pipe.Requests {
    /// <summary>
    /// Asks the helper to close its tunnel.
    /// </summary>
    internal sealed record DisconnectRequest : RootMessage {
        // PROPERTIES
        [JsonProperty("command")]
        public string Command => "disconnect";

        // METHODS
        public override void Assign(string name, object? value) {
            // Nothing to assign: the request has no values.
        }
    }
}
