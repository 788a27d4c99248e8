namespace SDK.Service.Exceptions;

/// <summary>
/// A failure of the WireGuard tunnel.
/// </summary>
internal sealed class WireguardException : Exception
{
    public WireguardException(string message)
        : base(message)
    {
    }
}
