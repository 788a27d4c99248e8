namespace SDK.Service.Exceptions;

/// <summary>
/// A failure of the CyreTro tunnel or its helper service.
/// </summary>
internal sealed class CyreTroException : Exception
{
    public CyreTroException(string message)
        : base(message)
    {
    }
}
