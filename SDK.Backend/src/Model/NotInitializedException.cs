using System;

namespace SDK.Backend.Model;

/// <summary>
/// Thrown when a backend call is made before the service was given its address or app version.
/// </summary>
public class NotInitializedException : Exception
{
    public NotInitializedException()
        : base("Backend service is not initialized.")
    {
    }
}
