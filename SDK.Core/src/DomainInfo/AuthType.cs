namespace SDK.Core.DomainInfo;

/// <summary>
/// How a sign-in proves the user: AuthInfo holds the secret of that kind.
/// </summary>
public enum AuthType
{
    Password
}
