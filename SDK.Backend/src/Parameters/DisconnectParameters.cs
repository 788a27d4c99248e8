using System;

namespace SDK.Backend.Parameters;

public class DisconnectParameters : SessionParameters
{
    public DisconnectParameters(string? accessToken, Guid installationId, Guid sessionId)
        : base(accessToken, installationId, sessionId)
    {
    }
}
