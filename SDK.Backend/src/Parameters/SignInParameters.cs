using Newtonsoft.Json;

namespace SDK.Backend.Parameters;

/// <summary>
/// Sign-in and sign-up body: the account's email and password, and the device signing in.
/// </summary>
public class SignInParameters : AuthorizedRequest
{
    public SignInParameters(string email, string password, string deviceId)
    {
        Email = email;
        Password = password;
        DeviceId = deviceId;
    }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("password")]
    public string Password { get; set; }

    [JsonProperty("device_id")]
    public string DeviceId { get; set; }
}
