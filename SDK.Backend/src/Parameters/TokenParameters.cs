using Newtonsoft.Json;

namespace SDK.Backend.Parameters;

/// <summary>
/// Token body: exchanges the account's refresh token for a new access and refresh token.
/// </summary>
public class TokenParameters : AuthorizedRequest
{
    public TokenParameters(string email, string refreshToken)
    {
        Email = email;
        RefreshToken = refreshToken;
    }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }
}
