using Newtonsoft.Json;
using SDK.Backend.Model.Response;

namespace SDK.Backend.Responses
{
    /// <summary>
    /// The licence a trial request granted; null when none was granted.
    /// </summary>
    public record LicenseResponse : BackendResponse
    {
        [JsonProperty("license")]
        public License? License { get; set; }
    }
}
