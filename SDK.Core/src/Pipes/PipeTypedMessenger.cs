using Microsoft.Extensions.Logging;
using System.IO.Pipes;

namespace SDK.Core.IPC.Pipes;

/// <summary>
/// Carries root messages as JSON lines.
/// </summary>
public class PipeTypedMessenger<TStream> : PipeMessenger<TStream> where TStream : PipeStream
{
    private readonly ILogger logger;

    public PipeTypedMessenger(TStream stream, ILogger logger) : base(stream)
    {
        this.logger = logger;
    }

    public PipeTypedMessenger(TStream stream, int readTimeout, int writeTimeout, ILogger logger) : base(stream, readTimeout, writeTimeout)
    {
        this.logger = logger;
    }

    public async Task<T> Read<T>()
    {
        var message = await Read().ConfigureAwait(false);
        logger.LogTrace("Pipe read: {Message}", message);
        return JsonMessageConverter.DeserializeObject<T>(message);
    }

    public Task Write(RootMessage message)
    {
        return Write(JsonMessageConverter.SerializeObject(message) + "\n");
    }
}
