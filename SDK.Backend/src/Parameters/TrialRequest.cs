namespace SDK.Backend.Parameters;

/// <summary>
/// Asks for the trial licence of the account the access token belongs to.
/// </summary>
public class TrialRequest : AuthorizedRequest
{
    public TrialRequest(string accessToken)
        : base(accessToken)
    {
    }
}
