namespace SDK.Core.IPC.Responses.VPN;

/// <summary>
/// Whether the service started the VPN, and the id of the process that runs it.
/// </summary>
public sealed record StartVpnResponse
{
    public bool IsSuccess { get; set; }

    public int VpnProcessId { get; set; }

    public ResponseResult ResponseResult { get; set; }
}

public sealed record StopVpnResponse
{
    public bool IsSuccess { get; set; }

    public ResponseResult ResponseResult { get; set; }
}
