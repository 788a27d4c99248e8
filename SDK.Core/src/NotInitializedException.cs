namespace SDK.Core;

/// <summary>
/// Thrown when an object is used before it was initialized.
/// </summary>
public class NotInitializedException : Exception
{
    public NotInitializedException()
    {
    }

    public NotInitializedException(string message) : base(message)
    {
    }
}
