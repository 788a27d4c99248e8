/*
 * Read-only Message pairing an email with a refresh token; both values are fixed once the
 * constructor assigns them.
 */
namespace SDK.Core.IPC.Requests.Configuration;

public sealed record AuthorizationRequest : Message
{
    public AuthorizationRequest(string email, string refreshToken)
    {
        RefreshToken = refreshToken;
        Email = email;
    }
    public string Email { get; }
    public string RefreshToken { get; }
}
