namespace SDK.Backend.Responses
{
    public enum ResponseStatus
    {
        Ok,
        Error,
    }
}
