namespace SDK.Backend.Responses
{
    public record PingResponse : BackendResponse
    {
    }
}
