using SDK.Core.IPC.Responses;

namespace SDK.Core.IPC.Events;

public sealed record TrafficChangedEvent : Message
{
    public TrafficChangedEvent(long rx, long tx)
    {
        Rx = rx;
        Tx = tx;
    }

    public long Rx { get; }

    public long Tx { get; }
}

public sealed record UpdateAccessTokenEvent : Message
{
    public UpdateAccessTokenEvent(AuthorizationResult authorizationResult)
    {
        AuthorizationResult = authorizationResult;
    }

    public AuthorizationResult AuthorizationResult { get; }
}

public sealed record SignOutEvent : Message
{
    public SignOutEvent(AuthorizationError reason)
    {
        Reason = reason;
    }

    public AuthorizationError Reason { get; }
}
