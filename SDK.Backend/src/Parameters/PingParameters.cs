using System;

namespace SDK.Backend.Parameters;

public class PingParameters : SessionParameters
{
    public PingParameters(string? accessToken, Guid installationId, Guid sessionId)
        : base(accessToken, installationId, sessionId)
    {
    }
}
