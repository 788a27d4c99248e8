using System;
using Newtonsoft.Json;

namespace SDK.Backend.Model.Response
{
    /// <summary>
    /// A licence the account holds: which product and until when (UTC).
    /// </summary>
    public class License
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("product_id")]
        public string ProductId { get; set; } = string.Empty;

        [JsonProperty("expired_at")]
        public DateTime ExpiredAt { get; set; }
    }
}
