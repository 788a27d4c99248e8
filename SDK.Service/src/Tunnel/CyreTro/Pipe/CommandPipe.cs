/*
 * Sends each request to the helper over a named pipe as JSON and returns its one reply. Every
 * public method goes through SendRequest, which opens a new pipe client, connects, writes the
 * request, reads a reply of the expected type and then disposes the client. No connection is kept
 * between calls, so the calls need no set order.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SDK.Core.IPC;
using SDK.Service.Tunnel.CyreTro.Pipe.Requests;
using SDK.Service.Tunnel.CyreTro.Pipe.Responses;

namespace SDK.Service.Tunnel.CyreTro.Pipe;

internal sealed class CommandPipe
{
    /// <summary>
    /// Milliseconds given to the pipe connect; if no server accepts in time the connect throws and
    /// the exception passes to the caller.
    /// </summary>
    private const int ConnectTimeout = 5000;
    private readonly string pipeName;
    private readonly ILogger logger;

    internal CommandPipe(string name, ILogger<CommandPipe> logger)
    {
        pipeName = name;
        this.logger = logger;
    }

    internal Task<DefaultResponse> ConfigureAsync(SettingsRequest request)
    {
        return SendRequest<DefaultResponse>(request);
    }


    internal Task<DefaultResponse> ConnectAsync(ConnectRequest request)
    {
        return SendRequest<DefaultResponse>(request);
    }

    internal Task<DefaultResponse> DisconnectAsync()
    {
        return SendRequest<DefaultResponse>(new DisconnectRequest());
    }

    internal Task<StatusResponse> GetStatusAsync()
    {
        return SendRequest<StatusResponse>(new StatusRequest());
    }

    private async Task<T> SendRequest<T>(RootMessage request) where T: RootMessage, new()
    {
        // A null or empty name fails here before any pipe is opened, so callers get
        // InvalidOperationException instead of a pipe error.
        if (string.IsNullOrEmpty(pipeName))
        {
            logger.LogWarning("[VpnClient.SendRequest] Pipe name is null or empty.");
            throw new InvalidOperationException("Not initialized.");
        }

        // A new client for each request means a reply can only belong to the request written on
        // the same connection.
        using var client = new CyreTroPipeClient(pipeName, logger);
        client.Connect(ConnectTimeout);
        await client.Write(request).ConfigureAwait(false);
        return await client.Read<T>().ConfigureAwait(false);
    }
}
