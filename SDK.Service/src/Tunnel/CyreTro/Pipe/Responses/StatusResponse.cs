using System;
using Newtonsoft.Json;
using SDK.Core.IPC;

namespace SDK.Service.Tunnel.CyreTro.Pipe.Responses {
    /// <summary>
    /// The helper's answer to a status request: its tunnel state (a CyreTroState name) and the
    /// bytes received and sent, absent while there is no tunnel.
    /// </summary>
    internal sealed record StatusResponse : RootMessage {
        // PROPERTIES
        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("rx")]
        public long? Rx { get; set; }

        [JsonProperty("tx")]
        public long? Tx { get; set; }

        // METHODS
        public override void Assign(string name, object? value) {
            switch(name) {
                case nameof(State):
                    State = value?.ToString()!;
                    break;
                case nameof(Rx):
                    Rx = value == null ? null : Convert.ToInt64(value);
                    break;
                case nameof(Tx):
                    Tx = value == null ? null : Convert.ToInt64(value);
                    break;
            }
        }
    }
}
