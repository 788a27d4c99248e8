/*
 * Runs a WireGuard VPN tunnel on Windows. StartVpn tries each node address in turn: it sends a
 * connect request with a fresh key pair, writes a config from the reply, installs the tunnel
 * service, then polls the notification proxy until it reports Connected or Disconnected. After
 * that, three timers run the connection. The state timer maps the Windows service state onto a
 * ConnectionState. The counters timer reports traffic and marks the tunnel Connected once a
 * handshake time appears. The ping timer pings the backend. Every state change goes through
 * SetState, which filters repeated or backward transitions, and all teardown converges on
 * SetDisconnectedAndRemove or a forced process kill.
 */
using System.Diagnostics;
using System.Timers;
using Microsoft.Extensions.Logging;
using SDK.Core;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.Tunnel;
using SDK.Service.Configuration;
using SDK.Service.Interop;
using Win32 = SDK.Service.Interop.Win32;
using SDK.Service.Model;
using SDK.Service.Model.CrashReport;
using SDK.Service.Tunnel.Wireguard.Interop;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using SDK.Backend.Model.Response;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;

namespace SDK.Service.Tunnel.WireGuard;

internal sealed class WireguardTunnel : ITunnel
{
    /// <summary>
    /// Milliseconds, compared with Stopwatch.ElapsedMilliseconds; a node that reaches no final
    /// state within 15 s is forced down.
    /// </summary>
    private const int ConnectTimeout = 15000;

    private readonly WireGuardConfigTemplater wireGuardConfigTemplater;
    private readonly ClientConfiguration configuration;
    private readonly TunnelNotificationProxy tunnelNotificationProxy;
    private readonly ILogger<WireguardTunnel> logger;

    /// <summary>
    /// The counters and state timers tick every second once started; the ping timer gets its
    /// interval per connection in ConfigurePingTimer.
    /// </summary>
    private readonly System.Timers.Timer countersTimer;
    private readonly System.Timers.Timer stateTimer;
    private readonly System.Timers.Timer pingTimer;

    private readonly TokenStorage tokenStorage;
    private readonly TunnelServiceProvider tunnelService;

    /// <summary>
    /// Handles are kept so Dispose can release both libraries.
    /// </summary>
    private SafeLoadLibrary? tunnelLibrary;
    private SafeLoadLibrary? wireguardLibrary;

    /// <summary>
    /// Makes LoadLibraries a one-time step for the life of this object.
    /// </summary>
    private bool areLibrariesLoaded;
    private bool disposedValue;

    /// <summary>
    /// Counts adapter reads that returned null; only the first one is logged.
    /// </summary>
    private int failNumber;

    // process id of wireguard.exe when it is running and null otherwise
    private int? processId;

    /// <summary>
    /// Holds the last service state seen by the state timer, so a state is logged only when it
    /// changes.
    /// </summary>
    private Win32.ServiceState lastServiceState;

    /// <summary>
    /// Set by StopVpn; while true, SetState accepts only Disconnected and Disconnecting, so late
    /// timer ticks cannot report Connecting or Connected after a stop.
    /// </summary>
    private bool forceStop;

    /// <summary>
    /// Kept so ConfigurePingTimer can unsubscribe the previous node's handler, leaving a single
    /// ping handler per tick.
    /// </summary>
    private ElapsedEventHandler? pingHandler;

    /// <summary>
    /// This object's own view of the tunnel; StartVpn proceeds only when it is Disconnected.
    /// </summary>
    private ConnectionState tunnelState = ConnectionState.Disconnected;

    public WireguardTunnel(
        WireGuardConfigTemplater wireGuardConfigTemplater,
        ClientConfiguration configuration,
        TunnelNotificationProxy tunnelNotificationProxy,
        TokenStorage tokenStorage,
        TunnelServiceProvider tunnelService,
        ILogger<WireguardTunnel> logger)
    {
        this.tokenStorage = tokenStorage;
        this.tunnelService = tunnelService;
        this.wireGuardConfigTemplater = wireGuardConfigTemplater;
        this.configuration = configuration;
        this.tunnelNotificationProxy = tunnelNotificationProxy;
        this.logger = logger;

        // Neither timer starts here: the state timer starts per node in StartVpn, and the counters
        // timer starts once the service reports Running.
        this.countersTimer = new System.Timers.Timer() { Interval = 1000 };
        this.countersTimer.Elapsed += CountersTimerElapsed;

        this.stateTimer = new System.Timers.Timer() { Interval = 1000 };
        this.stateTimer.Elapsed += StateTimerElapsed;

        this.pingTimer = new System.Timers.Timer();
    }

    /// <summary>
    /// Must be assigned before LoadLibraries runs, because that method returns early while it is
    /// null.
    /// </summary>
    public StartVpnRequest? StartVpnRequest { get; private set; }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    public async Task<VpnProcessLaunchResult> StartVpn(StartVpnRequest request)
    {
        try
        {
            // A start while connecting, connected or disconnecting fails with process id 0 and
            // leaves the current tunnel alone.
            if (tunnelState != ConnectionState.Disconnected)
            {
                return new VpnProcessLaunchResult(false, 0);
            }

            if (!tokenStorage.IsSignedIn)
            {
                return new VpnProcessLaunchResult(false, 0);
            }

            // Clears a flag left by an earlier stop so SetState accepts Connecting again.
            this.forceStop = false;
            StartVpnRequest = request;
            LoadLibraries();

            ConnectResponse? response = null;
            // Nodes are tried in list order and the first that ends Connected wins; an empty list
            // goes straight to the failure log below.
            foreach (string nodeAddress in request.NodeAddresses)
            {
                SetState(ConnectionState.Connecting);

                tunnelService.Initialize(nodeAddress);

                // A new key pair per attempt: its public key goes to the server and the same pair
                // goes into the generated config.
                var keys = Keypair.Generate();

                response = await tunnelService
                    .ConnectAsync(() => new ConnectParameters(
                                      tokenStorage.AccessToken,
                                      keys.Public,
                                      request.LocationId,
                                      this.configuration.InstallationId,
                                      request.SessionId))
                    .ConfigureAwait(false);

                // Success needs a reply, HTTP 200 and SocketCode 0; otherwise no service is
                // installed and the next node is tried.
                if (response != null && response.StatusCode == HttpStatusCode.OK && response.SocketCode == 0)
                {
                    var connInfo = response.WireGuardConnectionInfo;

                    string configPath = this.wireGuardConfigTemplater.Build(connInfo, keys, request.Killswitch);
                    this.processId = Wireguard.Interop.Service.Add(
                        this.configuration.WireGuardBinPath,
                        configPath,
                        GlobalSettings.WireguardServiceName);

                    ConfigurePingTimer(connInfo, request);

                    this.stateTimer.Start();
                    var sw = Stopwatch.StartNew();
                    // The loop reads the proxy's state, which SetState updates from the timer
                    // callbacks, not tunnelState directly.
                    while (tunnelNotificationProxy.ConnectionState is not (ConnectionState.Connected or ConnectionState.Disconnected))
                    {
                        // Stopping the stopwatch makes the timeout fire once per node; the loop
                        // then keeps waiting for the proxy to report Disconnected.
                        if (sw.IsRunning && sw.ElapsedMilliseconds > ConnectTimeout)
                        {
                            sw.Stop();
                            await StopVpn(true).ConfigureAwait(false);
                            // The forced stop ends only this node; the next node's Connecting and
                            // Connected must get through SetState again.
                            this.forceStop = false;
                        }

                        await Task.Delay(100).ConfigureAwait(false);
                    }

                    // If the loop ended on Disconnected, control falls through to the next node.
                    if (this.tunnelNotificationProxy.ConnectionState == ConnectionState.Connected)
                    {
                        // processId here is the value returned by Service.Add for this node.
                        return new VpnProcessLaunchResult(true, this.processId!.Value);
                    }
                }
            }

            // Reached when every node failed or the address list was empty.
            this.logger.LogCritical(ErrorCodes.WireguardStartVpnDisconnected);
            SetState(ConnectionState.Disconnected);
            return new VpnProcessLaunchResult(false, 0);
        }
        catch (Exception ex)
        {
            this.logger.LogCritical(ex, ErrorCodes.WireguardStartVpnFailed);
            SetState(ConnectionState.Disconnected);
            // Rethrows with the original stack trace after the state has been reset to
            // Disconnected.
            ExceptionDispatchInfo.Capture(ex).Throw();

            // not executed
            return new VpnProcessLaunchResult(false, 0);
        }
    }

    public Task StopVpn(bool force)
    {
        // Pings stop at once on the calling thread; the rest of the shutdown runs on the thread
        // pool.
        this.pingTimer.Stop();

        return Task.Run(() =>
        {
            // Already disconnected: nothing to stop, and forceStop keeps its value.
            if (this.tunnelState == ConnectionState.Disconnected)
            {
                return;
            }

            // While the tunnel is still connecting, its shutdown is forced.
            if (this.tunnelState == ConnectionState.Connecting)
            {
                force = true;
            }

            this.forceStop = force;
            try
            {
                // Forced path: kills wireguard.exe by its stored id, sets Disconnected and
                // returns; if the kill throws, a warning is logged and the graceful removal below
                // runs instead.
                if (force && this.processId != null && this.processId >= 0)
                {
                    try
                    {
                        var wireguardProcess = Process.GetProcessById(this.processId.Value);
                        wireguardProcess.Kill();
                        this.processId = null;
                        SetState(ConnectionState.Disconnected);
                        return;
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogWarning(ex, "Cannot kill wireguard process.");
                    }
                    finally
                    {
                        // Clears the id whether or not the kill worked, so a later stop never
                        // targets the same id again.
                        this.processId = null;
                    }
                }

                // Passes through Disconnecting first; SetDisconnectedAndRemove then finishes in
                // Disconnected.
                if (this.tunnelState is ConnectionState.Connected or ConnectionState.Connecting)
                {
                    SetState(ConnectionState.Disconnecting);
                    SetDisconnectedAndRemove();
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, ErrorCodes.WireguardStopVpnFailed);
            }
        });
    }

    private void ConfigurePingTimer(
        WireGuardConnectionInfo connInfo,
        StartVpnRequest request)
    {
        // PingInterval is in seconds and 0 means a 30 s default; for example, 20 becomes 20000 ms.
        double pingInterval = connInfo.PingInterval == 0 ? 30_000 : connInfo.PingInterval * 1000;

        if (this.pingHandler != null)
        {
            this.pingTimer.Elapsed -= this.pingHandler;
        }

        // The lambda captures this request, so each ping carries that request's session id.
        this.pingHandler = (sender, e) =>
        {
            this.PingTimerElapsed(request);
        };
        this.pingTimer.Elapsed += this.pingHandler;
        this.pingTimer.Interval = pingInterval;
        this.pingTimer.Start();
    }

    [SupportedOSPlatform("windows")]
    private void LoadLibraries()
    {
        if (this.areLibrariesLoaded || this.StartVpnRequest == null)
        {
            return;
        }

        // The DLLs are expected beside the WireGuard binary, e.g. a binary in C:\wg loads
        // C:\wg\wireguard.dll; GetDirectoryName gives null for a root path, which throws here.
        var parentDir = Path.GetDirectoryName(this.configuration.WireGuardBinPath);

        if (parentDir == null)
        {
            throw new DirectoryNotFoundException($"Cannot take parent directory for path '{this.configuration.WireGuardBinPath}'");
        }

        string wireguardDllPath = Path.Combine(parentDir, "wireguard.dll");
        string tunnelDllPath = Path.Combine(parentDir, "tunnel.dll");

        this.wireguardLibrary = SafeLoadLibrary.LoadLibrary(wireguardDllPath, false);
        this.tunnelLibrary = SafeLoadLibrary.LoadLibrary(tunnelDllPath, false);

        this.areLibrariesLoaded = true;
    }

    [SupportedOSPlatform("windows")]
    private void StateTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        // A tick with no adapter data changes nothing.
        var adapterData = Wireguard.Interop.Service.ReadAdapterData();
        if (adapterData == null)
        {
            return;
        }

        var currentServiceState = adapterData.ServiceState;
        if (currentServiceState != this.lastServiceState)
        {
            this.logger.LogInformation("Tunnel state: {TunnelState}", currentServiceState);
            this.lastServiceState = currentServiceState;
        }

        // Unknown, NotFound, Stopped and Paused tear the tunnel down, and pending states map to
        // Connecting or Disconnecting. Running only starts the counters timer, because Connected
        // is set later from the handshake time.
        switch (currentServiceState)
        {
            case Win32.ServiceState.Unknown:
                this.SetDisconnectedAndRemove();
                break;
            case Win32.ServiceState.Running:
                this.countersTimer.Start();
                break;
            case Win32.ServiceState.NotFound:
                this.SetDisconnectedAndRemove();
                break;
            case Win32.ServiceState.Stopped:
                this.SetDisconnectedAndRemove();
                break;
            case Win32.ServiceState.StartPending:
                this.SetState(ConnectionState.Connecting);
                break;
            case Win32.ServiceState.StopPending:
                this.SetState(ConnectionState.Disconnecting);
                break;
            case Win32.ServiceState.ContinuePending:
                this.SetState(ConnectionState.Connecting);
                break;
            case Win32.ServiceState.PausePending:
                this.SetState(ConnectionState.Disconnecting);
                break;
            case Win32.ServiceState.Paused:
                this.SetDisconnectedAndRemove();
                break;
        }
    }

    [SupportedOSPlatform("windows")]
    private void SetDisconnectedAndRemove()
    {
        // All timers stop before the service is removed, so no tick runs against a half-removed
        // tunnel.
        this.stateTimer.Stop();
        this.pingTimer.Stop();
        this.countersTimer.Stop();
        Wireguard.Interop.Service.Remove(true);
        this.SetState(ConnectionState.Disconnected);
    }

    private void CountersTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        // The timer is paused while adapter data is read so ticks do not overlap; finally restarts
        // it even if the read throws.
        var timer = sender as System.Timers.Timer;
        if (timer != null)
        {
            try
            {
                timer.Stop();
                var adapterData = Wireguard.Interop.Service.ReadAdapterData();
                // Not awaited: the activity check runs on the thread pool while traffic is
                // reported here.
                _ = this.CheckActivity(adapterData);
                if (adapterData != null)
                {
                    this.tunnelNotificationProxy.SetTraffic(adapterData.Rx, adapterData.Tx);
                }
            }
            finally
            {
                timer.Start();
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private Task CheckActivity(AdapterData? adapterData)
    {
        return Task.Run(() =>
        {
            if (adapterData == null)
            {
                this.failNumber++;
                if (this.failNumber == 1)
                {
                    this.logger.LogInformation("Fail cause adapter data is null.");
                }

                return;
            }

            // A stopped service while this object still thinks it is up triggers a full teardown.
            if (adapterData.ServiceState == Win32.ServiceState.Stopped
                && this.tunnelState != ConnectionState.Disconnected)
            {
                this.logger.LogInformation("Remove cause of incorrect state");
                this.SetDisconnectedAndRemove();
            }

            // A set handshake time is the sign of a live peer; SetState still refuses it while
            // forceStop is set.
            if (adapterData.HandshakeTime != DateTime.MinValue)
            {
                this.SetState(ConnectionState.Connected);
            }
        });
    }

    private void PingTimerElapsed(StartVpnRequest startVpnRequest)
    {
        this.logger.LogInformation("Ping timer elapsed: {DateTime}", DateTime.Now);

        // The token is checked again inside the factory, because it may be cleared before the
        // factory runs.
        if (this.tokenStorage.AccessToken == null)
        {
            this.logger.LogInformation("Token is empty");
            return;
        }

        // Fire-and-forget: the ping's result and any exception it throws are not observed here.
        Ping(() =>
        {
            if (this.tokenStorage.AccessToken == null)
            {
                return null;
            }

            return new PingParameters(
                this.tokenStorage.AccessToken,
                this.configuration.InstallationId,
                startVpnRequest.SessionId);
        });
    }

    private async Task<bool> Ping(Func<PingParameters?> parameters)
    {
        if (this.tunnelService == null)
        {
            this.logger.LogInformation("Ping. Tunnel service is not found.");
            return false;
        }

        // WaitAsync throws TimeoutException if the ping takes longer than 10 s.
        var result = await this.tunnelService.PingAsync(parameters)
                                             .WaitAsync(TimeSpan.FromSeconds(10))
                                             .ConfigureAwait(false);

        return result != null
               && result.ResponseStatus == ResponseStatus.Ok;
    }

    private void SetState(ConnectionState newState)
    {
        // After a stop, only states that lead to shutdown get through.
        if (this.forceStop && newState != ConnectionState.Disconnected && newState != ConnectionState.Disconnecting)
        {
            return;
        }

        // Same-state, Disconnected to Disconnecting and Connected to Connecting changes are
        // dropped. For example, a StartPending tick after Connected leaves the state Connected.
        if (this.tunnelState == newState
            || (this.tunnelState == ConnectionState.Disconnected && newState == ConnectionState.Disconnecting)
            || (this.tunnelState == ConnectionState.Connected && newState == ConnectionState.Connecting))
        {
            return;
        }

        this.tunnelState = newState;
        // The proxy hears only real changes, and this is the value StartVpn's wait loop polls.
        this.tunnelNotificationProxy.SetState(newState);
    }

    private void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Blocks until the forced stop finishes before the timers and libraries are
                // released.
                this.StopVpn(force: true).GetAwaiter().GetResult();
                this.pingTimer?.Dispose();
            }

            // The libraries and the remaining timers are released whether or not disposing is
            // true.
            this.tunnelLibrary?.Dispose();
            this.wireguardLibrary?.Dispose();
            this.countersTimer.Dispose();
            this.stateTimer.Dispose();

            this.disposedValue = true;
        }
    }
}
