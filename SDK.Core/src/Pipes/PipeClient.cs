/*
 * Wraps the client end of a named pipe on the local machine in the typed messenger base, opened
 * for asynchronous two-way use with impersonation allowed. The constructors differ only in where
 * the stream comes from and whether timeouts are set. Connecting, checking the connection and
 * closing pass straight through to the stream and are left to the caller.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Security.Principal;

namespace SDK.Core.IPC.Pipes;

public sealed class PipeClient : PipeTypedMessenger<NamedPipeClientStream>
{
    public PipeClient(string name, ILogger logger) : base(
        new NamedPipeClientStream(
            ".",
            name,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Impersonation),
        logger)
    {
    }

    public PipeClient(string name, int readTimeout, int writeTimeout, ILogger logger) : base(
        new NamedPipeClientStream(
            ".",
            name,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Impersonation),
        logger)
    {
        ReadTimeout = readTimeout;
        WriteTimeout = writeTimeout;
    }

    /// <summary>
    /// Only this constructor and the four-argument one set timeouts, here fixed at 3000 for reads
    /// and 1000 for writes.
    /// </summary>
    public PipeClient(NamedPipeClientStream pipe, ILogger logger) : base(pipe, logger)
    {
        ReadTimeout = 3000;
        WriteTimeout = 1000;
    }

    public bool IsConnected => Stream.IsConnected;

    public void Connect() => Stream.Connect();

    public void Connect(int timeout) => Stream.Connect(timeout);

    public Task ConnectAsync(CancellationToken token) => Stream.ConnectAsync(token);

    public Task ConnectAsync(int timeout, CancellationToken token) => Stream.ConnectAsync(timeout, token);

    public void Close() => Stream.Close();
}
