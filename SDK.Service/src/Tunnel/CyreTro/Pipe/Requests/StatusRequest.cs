using Newtonsoft.Json;
using SDK.Core.IPC;

namespace SDK.Service.Tunnel.CyreTro.Pipe.Requests {
    /// <summary>
    /// Asks the helper for its state and traffic counters.
    /// </summary>
    internal sealed record StatusRequest : RootMessage {
        // PROPERTIES
        [JsonProperty("command")]
        public string Command => "status";

        // METHODS
        public override void Assign(string name, object? value) {
            // Nothing to assign: the request has no values.
        }
    }
}
