/*
 * Wraps a client stream to a pipe on the local machine in the messenger base and exchanges
 * messages as JSON. Write serializes a message and appends a newline. Read<T> takes one raw
 * message from the base and deserializes it. The Connect methods only pass through to the stream
 * and must run before any read or write. A reply that cannot be parsed is logged and replaced by a
 * new default instance, so callers get an object with default values instead of an exception.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SDK.Core.IPC;
using SDK.Service.Model.CrashReport;

namespace SDK.Service.Tunnel.CyreTro.Pipe;

internal sealed class CyreTroPipeClient : PipeMessenger<NamedPipeClientStream>
{
    private readonly ILogger logger;

    /// <summary>
    /// The server name "." selects the local machine, and Impersonation lets the server act with
    /// this client's identity.
    /// </summary>
    public CyreTroPipeClient(string name, ILogger logger)
        : base(new NamedPipeClientStream(".", name,
            PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation), -1, -1)
    {
        this.logger = logger;
    }

    public CyreTroPipeClient(NamedPipeClientStream pipe, ILogger logger)
        : base(pipe)
    {
        this.logger = logger;
    }

    public bool IsConnected => Stream.IsConnected;

    public void Connect()
    {
        Stream.Connect();
    }

    public void Connect(int timeout)
    {
        Stream.Connect(timeout);
    }

    public Task ConnectAsync(CancellationToken token)
    {
        return Stream.ConnectAsync(token);
    }

    public Task ConnectAsync(int timeout, CancellationToken token)
    {
        return Stream.ConnectAsync(timeout, token);
    }

    public void Close()
    {
        Stream.Close();
    }

    public async Task<TMessage> Read<TMessage>(CancellationToken token = default) where TMessage : RootMessage, new()
    {
        var message = await Read(token).ConfigureAwait(false);
        TMessage request;
        try
        {
            // Exceptions from deserialization are caught below; a failure to read the pipe itself
            // is not caught here and reaches the caller.
            request = JsonMessageConverter.DeserializeObject<TMessage>(message)!;
        }
        catch (Exception e)
        {
            logger.LogError(e, ErrorCodes.CyreTroPipeCannotParse + "." + typeof(TMessage).FullName);
            // The fallback keeps the caller running, for example a status read that yields a
            // StatusResponse whose Rx and Tx are not set.
            request = new TMessage();
        }

        return request;
    }

    public Task Write(RootMessage rootMessage)
    {
        // A newline is appended after the JSON text of every message written.
        return Write(JsonMessageConverter.SerializeObject(rootMessage) + "\n");
    }
}
