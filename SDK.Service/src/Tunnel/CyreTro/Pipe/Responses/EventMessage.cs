/*
 * Holds an event's state text from the "state" JSON field and maps it to a CyreTroState code that
 * is not serialized. Assign is a by-name setter, and ToString prints both values.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using SDK.Core.IPC;

namespace SDK.Service.Tunnel.CyreTro.Pipe.Responses {
    /// <summary>
    /// Event message, usually is sent by the CyreTro service to indicate status changes.
    /// </summary>
    internal sealed record EventMessage : RootMessage {
        // FIELDS
        private string state;

        // PROPERTIES
        [JsonProperty("state")]
        public string State { get => state; set => state = value; }

        /// <summary>
        /// Null, unknown or differently cased text gives UNKNOWN, since this TryParse overload
        /// matches names case-sensitively.
        /// </summary>
        [JsonIgnore]
        public CyreTroState StateCode => Enum.TryParse(State, out CyreTroState code) ? code : CyreTroState.UNKNOWN;

        // METHODS
        public override void Assign(string name, object? value) {
            // Only the exact name "State" is handled; any other name is ignored without error.
            switch(name) {
                case nameof(State):
                    State = value?.ToString()!;
                    break;
            }
        }

         // LIBRARY
        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            builder.Append(nameof(EventMessage));
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder) {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append($"{nameof(State)} = ");
            builder.Append(State);
            builder.Append($", {nameof(StateCode)} = ");
            builder.Append(StateCode);
            // Returning true makes ToString add a space before the closing brace, giving
            // "EventMessage { State = ..., StateCode = ... }" when the base writes nothing.
            return true;
        }
    }
}
