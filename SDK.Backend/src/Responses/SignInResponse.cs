namespace SDK.Backend.Responses
{
    public record SignInResponse : SessionResponse
    {
    }
}
