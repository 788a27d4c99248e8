namespace SDK.Core.IPC.Responses.Configuration;

public sealed record AuthorizationResponse
{
    public AuthorizationResult? Authorization { get; set; }

    public ResponseResult ResponseResult { get; set; }
}
