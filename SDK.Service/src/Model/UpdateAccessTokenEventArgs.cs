using SDK.Core.IPC.Responses;

namespace SDK.Service.Model;

/// <summary>
/// The result of a token refresh, sent to the client as UpdateAccessTokenEvent.
/// </summary>
internal sealed class UpdateAccessTokenEventArgs : EventArgs
{
    public UpdateAccessTokenEventArgs(AuthorizationResult? result)
    {
        Result = result;
    }

    public AuthorizationResult? Result { get; }
}
