namespace SDK.Backend.Responses
{
    public record TokenResponse : SessionResponse
    {
    }
}
