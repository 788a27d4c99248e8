/*
 * Manages the lifetime of a single ITunnel. Starting resolves a tunnel of type T from the service
 * provider and starts it, and stopping asks the current tunnel to stop. Connection state is read
 * from TunnelNotificationProxy, and its StateChanged events cancel the watchdog timers and drop
 * the tunnel once it reports Disconnected. Two one-shot timers act as watchdogs: a start still
 * Waiting after 30 s is stopped, and a stop not Disconnected after 5 s is forced. Signing out of
 * TokenStorage stops the tunnel. The tunnel field is shared by callers, timer callbacks and event
 * handlers.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.Token;
using SDK.Core.Tunnel;
using SDK.Service.Exceptions;
using SDK.Service.Model;
using SDK.Service.Model.CrashReport;
using SDK.Service.Tunnel.CyreTro;

namespace SDK.Service.Tunnel;

internal sealed class TunnelProvider : IDisposable
{
    /// <summary>
    /// Values are milliseconds, as Timer.Change takes them: 30_000 is 30 s for a start and 5_000 is
    /// 5 s for a stop.
    /// </summary>
    private const int TunnelStartTimeout = 30_000;
    private const int TunnelStopTimeout = 5_000;

    private readonly ILogger<TunnelProvider> logger;
    private readonly TokenStorage tokenStorage;
    private readonly IServiceProvider serviceProvider;
    private readonly TunnelNotificationProxy tunnelNotificationProxy;
    private readonly Timer checkTunnelStartedTimer;
    private readonly Timer checkTunnelStoppedTimer;

    /// <summary>
    /// Null while no tunnel exists. It is set in StartTunnelAsync and cleared on a Disconnected
    /// event or before a restart.
    /// </summary>
    private ITunnel? tunnel;

    public TunnelProvider(
        IServiceProvider serviceProvider,
        TunnelNotificationProxy tunnelNotificationProxy,
        TokenStorage tokenStorage,
        ILogger<TunnelProvider> logger)
    {
        this.logger = logger;
        this.tokenStorage = tokenStorage;
        this.tokenStorage.SignedOut += TokenStorageSignedOut;
        this.serviceProvider = serviceProvider;
        this.tunnelNotificationProxy = tunnelNotificationProxy;
        // This constructor leaves both timers with an infinite due time, so neither fires until
        // Change arms it.
        this.checkTunnelStartedTimer = new Timer(CheckTunnelStarted);
        this.checkTunnelStoppedTimer = new Timer(CheckTunnelStopped);

        this.tunnelNotificationProxy.StateChanged += this.TunnelStateChanged;
    }

    /// <summary>
    /// Unsubscribes from both event sources so neither handler runs after disposal, then disposes
    /// the two timers.
    /// </summary>
    public void Dispose()
    {
        this.tunnelNotificationProxy.StateChanged -= this.TunnelStateChanged;
        this.tokenStorage.SignedOut -= TokenStorageSignedOut;

        this.checkTunnelStartedTimer.Dispose();
        this.checkTunnelStoppedTimer.Dispose();
    }

    /// <summary>
    /// Blocks until the async start finishes and discards its launch result. GetResult rethrows the
    /// original exception rather than an AggregateException.
    /// </summary>
    internal void StartTunnel<T>(StartVpnRequest request)
        where T : ITunnel
    {
        this.StartTunnelAsync<T>(request).GetAwaiter().GetResult();
    }

    internal async Task<VpnProcessLaunchResult> StartTunnelAsync<T>(StartVpnRequest request)
        where T : ITunnel
    {
        // An existing tunnel is replaced only when the proxy reports Unknown, Disconnected or
        // Failed. In any other state the call throws: CyreTroException for a CyreTroTunnel and
        // WireguardException for every other tunnel type.
        if (this.tunnel != null)
        {
            switch (this.tunnelNotificationProxy.ConnectionState)
            {
                case ConnectionState.Unknown:
                case ConnectionState.Disconnected:
                case ConnectionState.Failed:
                    this.tunnel.Dispose();
                    this.tunnel = null;
                    break;
                default:
                    if (tunnel is CyreTroTunnel)
                        throw new CyreTroException("Tunnel is not disconnected.");
                    else
                        throw new WireguardException("Tunnel is not disconnected.");
            }
        }

        // For each node address this emits Waiting, waits 3 s and emits Disconnected, then throws.
        // With two addresses it takes about 6 s, raises Waiting and Disconnected twice, and never
        // creates a tunnel.
        if (Quirks.EmulateConnectionFail)
        {
            foreach (var node in request.NodeAddresses)
            {
                this.logger.LogDebug($"{nameof(Quirks)}.{nameof(Quirks.EmulateConnectionFail)} enabled. Emulate disconnect in 3 seconds for node '{node}'.");

                this.tunnelNotificationProxy.SetState(ConnectionState.Waiting);

                await Task.Delay(3000).ConfigureAwait(false);

                this.tunnelNotificationProxy.SetState(ConnectionState.Disconnected);
            }

            throw new OperationCanceledException($"{nameof(Quirks)}.{nameof(Quirks.EmulateConnectionFail)} enabled.");
        }

        // GetRequiredService throws if T is not registered, and this.tunnel keeps null in that
        // case.
        this.tunnel = this.serviceProvider.GetRequiredService<T>();
        // After StartVpn returns, the watchdog is armed only if the state is not yet Connected. It
        // runs once after 30 s unless a Connected event cancels it first.
        var result = await this.tunnel.StartVpn(request).ConfigureAwait(false);

        // Register a timer to check tunnel start.
        if (this.tunnelNotificationProxy.ConnectionState != ConnectionState.Connected)
            this.checkTunnelStartedTimer.Change(TunnelStartTimeout, Timeout.Infinite);

        return result;
    }

    /// <summary>
    /// Synchronous wrapper used by the sign-out handler and the start watchdog; it blocks the
    /// calling thread until StopVpn completes.
    /// </summary>
    internal void StopTunnel()
    {
        this.StopTunnelAsync().GetAwaiter().GetResult();
    }

    internal async Task StopTunnelAsync()
    {
        // With no tunnel there is nothing to stop, so the proxy re-publishes the current state
        // instead.
        if (this.tunnel != null)
        {
            // A graceful stop runs first. If the state is still not Disconnected afterwards, the
            // 5-s watchdog is armed to force the stop.
            await this.tunnel.StopVpn(force: false).ConfigureAwait(false);

            if (this.tunnelNotificationProxy.ConnectionState != ConnectionState.Disconnected)
                this.checkTunnelStoppedTimer.Change(TunnelStopTimeout, Timeout.Infinite);
        }
        else
            this.tunnelNotificationProxy.RaiseCurrentState();
    }

    /// <summary>
    /// Connected cancels the start watchdog. Disconnected cancels the stop watchdog and disposes
    /// and clears the tunnel so the next start begins fresh. Other states are ignored here.
    /// </summary>
    private void TunnelStateChanged(object? sender, ConnectionStateChangedEventArgs e)
    {
        switch (e.ConnectionState)
        {
            case ConnectionState.Connected:
                this.checkTunnelStartedTimer.Change(Timeout.Infinite, Timeout.Infinite);
                break;
            case ConnectionState.Disconnected:
                this.checkTunnelStoppedTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.tunnel?.Dispose();
                this.tunnel = null;
                break;
        }
    }

    /// <summary>
    /// Stops the tunnel synchronously on whatever thread raises SignedOut.
    /// </summary>
    private void TokenStorageSignedOut(object? sender, SignOutEventArgs e)
    {
        this.StopTunnel();
    }

    /// <summary>
    /// Runs on a thread-pool thread. It first disarms its own timer so it acts once, then
    /// force-stops only if a tunnel exists and is still not Disconnected. Errors are logged rather
    /// than rethrown, because an exception escaping a timer callback would end the process.
    /// </summary>
    private void CheckTunnelStopped(object? state)
    {
        try
        {
            this.checkTunnelStoppedTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (this.tunnel != null &&
                this.tunnelNotificationProxy.ConnectionState != ConnectionState.Disconnected)
            {
                this.logger.LogInformation($"Tunnel {tunnel.GetType().Name} is stucked in the state {this.tunnelNotificationProxy.ConnectionState}. Force stop a tunnel.");
                this.tunnel.StopVpn(force: true).GetAwaiter().GetResult();
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, ErrorCodes.ForceStopFailed);
        }
    }

    /// <summary>
    /// Only the Waiting state triggers a stop; a Failed or Connected tunnel is left alone. The stop
    /// goes through StopTunnel, so it may in turn arm the stop watchdog.
    /// </summary>
    private void CheckTunnelStarted(object? state)
    {
        try
        {
            this.checkTunnelStartedTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (this.tunnel != null &&
                this.tunnelNotificationProxy.ConnectionState == ConnectionState.Waiting)
            {
                this.logger.LogInformation($"Tunnel {tunnel.GetType().Name} is stucked in the state {this.tunnelNotificationProxy.ConnectionState}. Stop it.");
                this.StopTunnel();
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, ErrorCodes.TunnelStopFailed);
        }
    }
}
