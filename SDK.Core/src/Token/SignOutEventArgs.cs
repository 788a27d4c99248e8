using SDK.Core.IPC.Responses;

namespace SDK.Core.Token;

public class SignOutEventArgs : EventArgs
{
    public SignOutEventArgs(AuthorizationError reason)
    {
        Reason = reason;
    }

    public AuthorizationError Reason { get; }
}
