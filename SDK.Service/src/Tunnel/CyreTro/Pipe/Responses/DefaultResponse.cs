/*
 * Holds a reply's status text, read from the "status" JSON field, and derives from it an enum code
 * and a success flag that are never serialized. Both derived values are recomputed from Status on
 * each read, whether Status was set by JSON or by Assign.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using SDK.Core.IPC;

namespace SDK.Service.Tunnel.CyreTro.Pipe.Responses {
    /// <summary>
    /// Default response message when nothing special happened.
    /// <b>OK</b> indicates that a request message was handled successfully.
    /// Any other status means that there was an error reported.
    /// </summary>
    internal sealed record DefaultResponse : RootMessage {
        // FIELDS
        private string status;

        // PROPERTIES
        [JsonProperty("status")]
        public string Status { get => status; set => status = value; }

        /// <summary>
        /// TryParse matches member names case-sensitively, so null or unmatched text gives UNKNOWN;
        /// a numeric string such as "7" parses to that number even if no member has it.
        /// </summary>
        [JsonIgnore]
        public CyreTroStatus StatusCode => Enum.TryParse(Status, out CyreTroStatus code) ? code : CyreTroStatus.UNKNOWN;

        /// <summary>
        /// An ordinal compare with "OK", so "ok" or null counts as failure.
        /// </summary>
        [JsonIgnore]
        public bool IsSuccessful => Status == nameof(CyreTroStatus.OK);

        
        // METHODS
        public override void Assign(string name, object? value) {
            // Keys on the property name "Status", not the JSON key "status"; other names are
            // ignored, and a null value leaves Status null.
            switch(name) {
                case nameof(Status):
                    Status = value?.ToString()!;
                    break;
            }
        }

         // LIBRARY
        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            builder.Append(nameof(DefaultResponse));
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder) {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append($"{nameof(Status)} = ");
            builder.Append(Status);
            builder.Append($", {nameof(StatusCode)} = ");
            builder.Append(StatusCode);
            builder.Append($", {nameof(IsSuccessful)} = ");
            builder.Append(IsSuccessful);
            // Always true, so ToString adds a space before the closing brace.
            return true;
        }
    }
}
