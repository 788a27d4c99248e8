using Newtonsoft.Json;

namespace SDK.Backend.Model.Response
{
    /// <summary>
    /// The user name and password an account uses for one location.
    /// </summary>
    public class Credentials
    {
        [JsonProperty("username")]
        public string Username { get; set; } = string.Empty;

        [JsonProperty("password")]
        public string Password { get; set; } = string.Empty;
    }
}
