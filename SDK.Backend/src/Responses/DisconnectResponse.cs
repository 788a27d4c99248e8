namespace SDK.Backend.Responses
{
    public record DisconnectResponse : BackendResponse
    {
    }
}
