/*
 * Reply to a connect request, carrying the WireGuard details sent under info_wireguard alongside
 * the shared status and text fields.
 */
using Newtonsoft.Json;
using SDK.Backend.Model.Response;

namespace SDK.Backend.Responses
{
    public record ConnectResponse : BackendResponse
    {
        public ConnectResponse()
            : base()
        {
            this.WireGuardConnectionInfo = new WireGuardConnectionInfo();
        }

        [JsonProperty("info_wireguard")]
        public WireGuardConnectionInfo WireGuardConnectionInfo { get; set; }
    }
}
