using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Text;

namespace SDK.Core.IPC;

/// <summary>
/// Carries JSON lines on a TCP connection. Timeouts (-1 = none) are done with cancellation and
/// surface as TimeoutException. Disposing leaves the connection open.
/// </summary>
public sealed class TcpClientMessenger : IDisposable
{
    private readonly NetworkStream stream;
    private readonly StreamReader reader;
    private readonly int readTimeout;
    private readonly int writeTimeout;
    private readonly ILogger logger;

    public TcpClientMessenger(TcpClient client, ILogger logger) : this(client, -1, -1, logger)
    {
    }

    public TcpClientMessenger(TcpClient client, int readTimeout, int writeTimeout, ILogger logger)
    {
        stream = client.GetStream();
        reader = new StreamReader(stream, new UTF8Encoding(false), false, 1024, true);
        this.readTimeout = readTimeout;
        this.writeTimeout = writeTimeout;
        this.logger = logger;
    }

    public async Task<string> Read(CancellationToken token)
    {
        using var cts = Timeouts.Linked(readTimeout, token);
        try
        {
            return await reader.ReadLineAsync(cts.Token).ConfigureAwait(false)
                ?? throw new EndOfStreamException("The connection is closed.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("The TCP read timed out.");
        }
    }

    public async Task<T> Read<T>()
    {
        var message = await Read(default).ConfigureAwait(false);
        logger.LogTrace("TCP read: {Message}", message);
        return JsonMessageConverter.DeserializeObject<T>(message);
    }

    public async Task Write(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message + "\n");
        using var cts = Timeouts.Linked(writeTimeout, default);
        try
        {
            await stream.WriteAsync(bytes, cts.Token).ConfigureAwait(false);
            await stream.FlushAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("The TCP write timed out.");
        }
    }

    public Task Write(RootMessage message) => Write(JsonMessageConverter.SerializeObject(message));

    public void Dispose()
    {
        reader.Dispose();
    }
}
