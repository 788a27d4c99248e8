using System.Net;
using System.Net.Sockets;

namespace SDK.Core.IPC.Responses;

/// <summary>
/// The session the service holds, or why it holds none: StatusCode and SocketCode tell a refused
/// request from an unreachable backend.
/// </summary>
public sealed record AuthorizationResult
{
    public string? Email { get; set; }

    public string? AccessToken { get; set; }

    /// <summary>
    /// UTC.
    /// </summary>
    public DateTime ExpiredAt { get; set; }

    public IEnumerable<Protocol> Entitlements { get; set; } = Array.Empty<Protocol>();

    public IReadOnlyList<string>? DiscoveryAddresses { get; set; }

    public bool IsTrialAvailable { get; set; }

    public bool IsNewUser { get; set; }

    public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

    public SocketError SocketCode { get; set; } = SocketError.Success;

    public string? ErrorCode { get; set; }
}

/// <summary>
/// Why a session was ended.
/// </summary>
public enum AuthorizationError
{
    None,
    ANOTHER_PC
}
