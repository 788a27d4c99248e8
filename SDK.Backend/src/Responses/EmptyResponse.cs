namespace SDK.Backend.Responses
{
    public record EmptyResponse : BackendResponse
    {
    }
}
