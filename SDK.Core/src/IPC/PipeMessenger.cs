using System.IO.Pipes;
using System.Text;

namespace SDK.Core.IPC;

/// <summary>
/// Reads and writes text on a pipe. A read returns one line; timeouts (-1 = none) are done with
/// cancellation, because pipes have no stream timeouts, and surface as TimeoutException.
/// </summary>
public class PipeMessenger<TStream> : IDisposable where TStream : PipeStream
{
    private StreamReader? reader;

    public PipeMessenger(TStream stream) : this(stream, -1, -1)
    {
    }

    public PipeMessenger(TStream stream, int readTimeout, int writeTimeout)
    {
        Stream = stream;
        ReadTimeout = readTimeout;
        WriteTimeout = writeTimeout;
    }

    public TStream Stream { get; }

    public int ReadTimeout { get; set; }

    public int WriteTimeout { get; set; }

    public async Task<string> Read(CancellationToken token = default)
    {
        reader ??= new StreamReader(Stream, new UTF8Encoding(false), false, 1024, true);
        using var cts = Timeouts.Linked(ReadTimeout, token);
        try
        {
            return await reader.ReadLineAsync(cts.Token).ConfigureAwait(false)
                ?? throw new EndOfStreamException("The pipe is closed.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("The pipe read timed out.");
        }
    }

    public async Task Write(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        using var cts = Timeouts.Linked(WriteTimeout, default);
        try
        {
            await Stream.WriteAsync(bytes, cts.Token).ConfigureAwait(false);
            await Stream.FlushAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("The pipe write timed out.");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            reader?.Dispose();
            Stream.Dispose();
        }
    }
}
