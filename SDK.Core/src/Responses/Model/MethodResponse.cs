namespace SDK.Core.IPC.Responses.Model;

public sealed class MethodResponse
{
    public MethodResponse(ResponseResult responseResult, string message)
    {
        ResponseResult = responseResult;
        Message = message;
    }

    public ResponseResult ResponseResult { get; }

    public string Message { get; }
}
