using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SDK.Core.IPC;

namespace SDK.Service.Tunnel.CyreTro.Pipe.Requests {
    /// <summary>
    /// Configures the helper before a connect: the backend it asks, the installation, timings,
    /// DNS servers and the kill switch.
    /// </summary>
    internal sealed record SettingsRequest : RootMessage {
        // PROPERTIES
        [JsonProperty("command")]
        public string Command => "settings";

        [JsonProperty("backend_url")]
        public string BackendUrl { get; set; }

        [JsonProperty("installation_id")]
        public string InstallationId { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        [JsonProperty("timeout")]
        public int Timeout { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        [JsonProperty("reconnect_interval")]
        public int ReconnectInterval { get; set; }

        [JsonProperty("dns")]
        public List<string> DNS { get; set; } = new();

        [JsonProperty("queue_length")]
        public int QueueLength { get; set; }

        [JsonProperty("kill_switch")]
        public bool KillSwitch { get; set; }

        [JsonProperty("enable_proxifier")]
        public bool EnableProxifier { get; set; }

        // METHODS
        public override void Assign(string name, object? value) {
            switch(name) {
                case nameof(BackendUrl):
                    BackendUrl = value?.ToString()!;
                    break;
                case nameof(InstallationId):
                    InstallationId = value?.ToString()!;
                    break;
                case nameof(Timeout):
                    Timeout = Convert.ToInt32(value);
                    break;
                case nameof(ReconnectInterval):
                    ReconnectInterval = Convert.ToInt32(value);
                    break;
                case nameof(DNS):
                    DNS = value as List<string> ?? new();
                    break;
                case nameof(QueueLength):
                    QueueLength = Convert.ToInt32(value);
                    break;
                case nameof(KillSwitch):
                    KillSwitch = Convert.ToBoolean(value);
                    break;
                case nameof(EnableProxifier):
                    EnableProxifier = Convert.ToBoolean(value);
                    break;
            }
        }
    }
}
