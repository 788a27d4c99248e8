using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SDK.Backend.Responses
{
    /// <summary>
    /// The session the account server hands out at sign-in, sign-up and token refresh.
    /// </summary>
    public abstract record SessionResponse : BackendResponse
    {
        protected SessionResponse()
            : base()
        {
            this.AccessToken = string.Empty;
            this.RefreshToken = string.Empty;
            this.Email = string.Empty;
            this.Entitlements = new List<string>();
            this.DiscoveryAddresses = new List<string>();
        }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// When the access token expires, in UTC.
        /// </summary>
        [JsonProperty("expired_at")]
        public DateTime ExpiredAt { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Names of the protocols the account may use (SDK.Core.IPC.Protocol names).
        /// </summary>
        [JsonProperty("entitlements")]
        public IList<string> Entitlements { get; set; }

        /// <summary>
        /// Account-server addresses the client should use from now on; the first is preferred.
        /// </summary>
        [JsonProperty("discovery_addresses")]
        public IList<string> DiscoveryAddresses { get; set; }

        [JsonProperty("is_trial_available")]
        public bool IsTrialAvailable { get; set; }

        [JsonProperty("is_new_user")]
        public bool IsNewUser { get; set; }
    }
}
