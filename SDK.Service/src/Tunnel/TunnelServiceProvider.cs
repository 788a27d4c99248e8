/*
 * Forwards Connect, Disconnect and Ping to one TunnelService, with each call offered both
 * synchronously and asynchronously, and Initialize passes a node address through. Each call
 * receives a factory for its parameters, and the factory runs only when the request is made. The
 * synchronous forms block on the async ones and rethrow a wrapped inner exception with its
 * original stack trace.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;
using SDK.Backend;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;
using SDK.Service.Model;

namespace SDK.Service.Tunnel;

internal sealed class TunnelServiceProvider
{
    private readonly ILogger logger;
    private readonly TokenStorage tokenStorage;
    private readonly TunnelService tunnel;

    public TunnelServiceProvider(
        TokenStorage tokenStorage,
        TunnelService tunnel,
        ILogger<TunnelServiceProvider> logger)
    {
        this.tokenStorage = tokenStorage;
        this.tunnel = tunnel;
        this.logger = logger;
    }

    internal void Initialize(string nodeAddress)
    {
        this.tunnel.Initialize(nodeAddress);
    }

    internal ConnectResponse Connect(Func<ConnectParameters> parameters)
    {
        try
        {
            // GetResult already rethrows the task's own exception. The catch handles an
            // AggregateException that arrives directly, rethrows its inner exception with the
            // original stack trace, and the bare throw only satisfies the compiler because Throw
            // never returns.
            return this.ConnectAsync(parameters).GetAwaiter().GetResult();
        }
        catch (AggregateException aggregateException)
        {
            ExceptionDispatchInfo.Capture(aggregateException.InnerException ?? aggregateException).Throw();
            throw;
        }
    }

    internal async Task<ConnectResponse> ConnectAsync(Func<ConnectParameters> parameters)
    {
        // parameters() is evaluated inside the async method, so an exception from the factory
        // faults the returned task instead of throwing synchronously.
        return await this.tunnel.ConnectAsync(parameters()).ConfigureAwait(false);
    }

    internal DisconnectResponse Disconnect(Func<DisconnectParameters> parameters)
    {
        try
        {
            return this.DisconnectAsync(parameters).GetAwaiter().GetResult();
        }
        catch (AggregateException aggregateException)
        {
            ExceptionDispatchInfo.Capture(aggregateException.InnerException ?? aggregateException).Throw();
            throw;
        }
    }

    internal async Task<DisconnectResponse> DisconnectAsync(Func<DisconnectParameters> parameters)
    {
        return await this.tunnel.DisconnectAsync(parameters()).ConfigureAwait(false);
    }

    internal PingResponse Ping(Func<PingParameters> parameters)
    {
        try
        {
            return this.PingAsync(parameters).GetAwaiter().GetResult();
        }
        catch (AggregateException aggregateException)
        {
            ExceptionDispatchInfo.Capture(aggregateException.InnerException ?? aggregateException).Throw();
            throw;
        }
    }

    internal async Task<PingResponse> PingAsync(Func<PingParameters> parameters)
    {
        return await this.tunnel.PingAsync(parameters()).ConfigureAwait(false);
    }
}
