using Newtonsoft.Json;

namespace SDK.Backend.Parameters;

/// <summary>
/// Base of every request that may carry the user's access token. The token travels as the bearer
/// header, never in the body.
/// </summary>
public class AuthorizedRequest
{
    public AuthorizedRequest()
    {
    }

    public AuthorizedRequest(string? accessToken)
    {
        AccessToken = accessToken;
    }

    [JsonIgnore]
    public string? AccessToken { get; set; }
}
