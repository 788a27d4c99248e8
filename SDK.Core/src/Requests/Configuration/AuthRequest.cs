/*
 * Sealed Message record carrying an email, a device id, an AuthType and a string of auth info;
 * every property keeps a public setter after construction.
 */
using SDK.Core.DomainInfo;
using SDK.Core.Token;

namespace SDK.Core.IPC.Requests.Configuration;

public sealed record AuthRequest : Message
{
    public AuthRequest(string email, string deviceId, AuthType authType, string authInfo)
    {
        Email = email;
        DeviceId = deviceId;
        AuthType = authType;
        AuthInfo = authInfo;
    }
    public string Email { get; set; }
    public string DeviceId { get; set; }
    public AuthType AuthType { get; set; }
    public string AuthInfo { get; set; }
}
