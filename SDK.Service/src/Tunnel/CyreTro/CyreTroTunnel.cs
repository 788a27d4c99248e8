using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SDK.Core;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.IPC.Responses;
using SDK.Core.Tunnel;
using SDK.Service.Configuration;
using SDK.Service.Exceptions;
using SDK.Service.Model;
using SDK.Service.Model.CrashReport;
using SDK.Service.Tunnel.CyreTro.Interop;
using SDK.Service.Tunnel.CyreTro.Pipe;
using SDK.Service.Tunnel.CyreTro.Pipe.Requests;
using SDK.Service.Tunnel.CyreTro.Pipe.Responses;

namespace SDK.Service.Tunnel.CyreTro;

/// <summary>
/// Controls one tunnel helper session. A non-null pipe marks an active session; event and timer
/// callbacks do nothing while it is null.
/// </summary>
internal sealed class CyreTroTunnel : ITunnel
{
    private readonly TokenStorage tokenStorage;
    private readonly ClientConfiguration config;
    private readonly ILogger logger;
    private readonly CyreTroService service;
    private readonly ILogger<CommandPipe> pipeLogger;
    private readonly TunnelNotificationProxy tunnelNotificationProxy;
    private readonly System.Timers.Timer stateTimer;

    private readonly EventPipe eventPipe;

    private CommandPipe? pipe;

    private CyreTroState oldState;
    private CyreTroState tunnelState;
    /// <summary>
    /// Set when the last state seen was STATE_DISCONNECTED, so the tunnel is torn down only after
    /// two DISCONNECTED reports in a row.
    /// </summary>
    private bool disconnectedDoubleCheck;
    /// <summary>
    /// Once true, SetState ignores every later change but Disconnected, so the state after a forced stop
    /// stays Disconnected.
    /// </summary>
    private bool forceStop;
    private ConnectionState state;

    public CyreTroTunnel(TunnelNotificationProxy tunnelNotificationProxy, TokenStorage tokenStorage,
        ClientConfiguration config, CyreTroService service, ILogger<CyreTroTunnel> logger,
        ILogger<CommandPipe> pipeLogger, ILogger<EventPipe> eventPipeLogger)
    {
        this.tokenStorage = tokenStorage;
        this.config = config;
        this.logger = logger;
        this.service = service;
        this.pipeLogger = pipeLogger;
        this.tunnelNotificationProxy = tunnelNotificationProxy;
        // Polls the helper status once a second for traffic counters and state, in addition to
        // pushed events.
        stateTimer = new System.Timers.Timer { Interval = 1000 };
        stateTimer.Elapsed += StateTimerElapsed;

        // Listening starts in the constructor, but events are dropped until StartVpn creates the
        // command pipe.
        eventPipe ??= new EventPipe(GlobalSettings.CyreTroCallbackPipeName, eventPipeLogger);
        eventPipe.MessageReceived += EventReceived;
        eventPipe.Start();
    }

    public void Dispose()
    {
        stateTimer.Elapsed -= StateTimerElapsed;
        stateTimer.Dispose();

        pipe = null;

        eventPipe.MessageReceived -= EventReceived;
        eventPipe.Dispose();
    }

    public async Task<VpnProcessLaunchResult> StartVpn(StartVpnRequest request)
    {
        try
        {
            logger.LogInformation($"[{nameof(CyreTroTunnel)}.{nameof(StartVpn)}] is called.");

            // A previous forced stop would otherwise make SetState drop Connecting and Connected
            // for this session, and a previous session's last DISCONNECTED would count as the first
            // of two in this one.
            forceStop = false;
            disconnectedDoubleCheck = false;

            // The returned process id is reported only when a node connects; every failure path
            // reports 0.
            var processId = service.StartIfNecessary();

            pipe = new CommandPipe(GlobalSettings.CyreTroCommandPipeName, pipeLogger);

            var configRequest = new SettingsRequest
            {
                BackendUrl = GlobalSettings.BackendAddress,
                InstallationId = config.InstallationId.ToString(),
                Timeout = 10,
                ReconnectInterval = 3,
                DNS = new() { "8.8.8.8", "1.1.1.1" },
                QueueLength = 1024,
                KillSwitch = request.Killswitch,
                EnableProxifier = true
            };
            var configResult = await pipe.ConfigureAsync(configRequest).ConfigureAwait(false);
            if (!configResult.IsSuccessful)
            {
                // The exception is thrown and caught at once only so that LogCritical gets an
                // exception with its stack trace.
                try
                {
                    throw new CyreTroException($"Configure request was failed with reason '{configResult.Status}'.");
                }
                catch (Exception e)
                {
                    logger.LogCritical(e, ErrorCodes.CyreTroConfigureFailed + "." + configResult.Status);
                }

                return new VpnProcessLaunchResult(false, 0);
            }


            // Stays null only when NodeAddresses is empty, which the check after the loop turns
            // into InvalidOperationException.
            DefaultResponse? connectResult = null;
            foreach (var nodeAddress in request.NodeAddresses)
            {
                SetState(ConnectionState.Connecting);
                var uri = new Uri(nodeAddress);
                // Only the host of each node address is kept; scheme, port and path are replaced
                // by the fixed wss endpoint.
                var serverUrl = $"wss://{uri.Host}/cyretro/v0";
                var connectRequest = new ConnectRequest
                {
                    RefreshToken = tokenStorage.RefreshToken,
                    ServerUrl = serverUrl
                };

                connectResult = await pipe.ConnectAsync(connectRequest).ConfigureAwait(false);
                if (connectResult.IsSuccessful)
                {
                    // The timer feeds helper states into EventReceived, which moves the proxy
                    // state to Connected or Disconnected and ends the wait below.
                    stateTimer.Start();

                    // There is no timeout here; the wait ends only when a helper state or a stop
                    // sets the proxy to Connected or Disconnected.
                    while (tunnelNotificationProxy.ConnectionState is not (ConnectionState.Connected or ConnectionState.Disconnected))
                    {
                        await Task.Delay(100).ConfigureAwait(false);
                    }

                    if (tunnelNotificationProxy.ConnectionState == ConnectionState.Connected)
                    {
                        return new VpnProcessLaunchResult(true, processId);
                    }

                    // The node was accepted but the tunnel fell back to Disconnected, so the next node is
                    // tried.
                    continue;
                }

                // A failure with no status ends the attempt at once without trying the remaining
                // nodes; the tunnel is stopped as when every node fails.
                if (connectResult.Status is null)
                {
                    await StopVpn(false).ConfigureAwait(false);
                    return new VpnProcessLaunchResult(false, 0);
                }
            }

            if (connectResult == null)
            {
                throw new InvalidOperationException("No available nodes for connection.");
            }

            try
            {
                throw new CyreTroException($"Connect request was failed with reason '{connectResult.Status}'.");
            }
            catch (Exception e)
            {
                logger.LogCritical(e, ErrorCodes.CyreTroConnectFailed + "." + connectResult.Status);
            }

            // Reached when every node failed; connectResult then holds the last node's result.
            await StopVpn(false).ConfigureAwait(false);
            return new VpnProcessLaunchResult(false, 0);
        }
        catch (Exception e)
        {
            logger.LogCritical(e, ErrorCodes.CyreTroStartVpnFailed);
            SetState(ConnectionState.Disconnected);
            // Clearing the pipe makes later events, timer ticks and StopVpn calls return early.
            pipe = null;
            return new VpnProcessLaunchResult(false, 0);
        }
    }

    public async Task StopVpn(bool force)
    {
        try
        {
            logger.LogInformation($"[{nameof(CyreTroTunnel)}.{nameof(StopVpn)}(force: {force})] is called.");
            // Returns early when there is no session, the tunnel is already Disconnected, or a normal stop
            // is already running. A forced stop can still override a running normal stop.
            if (pipe is null || state == ConnectionState.Disconnected || !force && state == ConnectionState.Disconnecting)
            {
                logger.LogInformation($"[{nameof(CyreTroTunnel)}.{nameof(StopVpn)}(force: {force})] pipe is null. Exit.");
                return;
            }

            try
            {
                if (state != ConnectionState.Disconnected)
                {
                    SetState(ConnectionState.Disconnecting);
                }

                // Once true, SetState drops every later change but Disconnected, so the forced branch
                // still ends in Disconnected and later helper states cannot leave it.
                forceStop = force;
                DefaultResponse? stopResult = null;
                try
                {
                    if (force)
                    {
                        service.Kill();
                        pipe = null;
                        stateTimer.Stop();
                        SetState(ConnectionState.Disconnected);

                        return;
                    }

                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        // On success the state is left as Disconnecting here; the finally block at
                        // the end moves it to Disconnected.
                        stopResult = await pipe.DisconnectAsync().ConfigureAwait(false);
                        if (!stopResult.IsSuccessful)
                        {
                            try
                            {
                                // NOT_CONNECTED means the helper has no tunnel, so the helper
                                // service is left running and only the local state is reset.
                                if (stopResult.StatusCode != CyreTroStatus.NOT_CONNECTED)
                                {
                                    try
                                    {
                                        throw new CyreTroException($"Disconnect request was failed with reason '{stopResult.Status}'.");
                                    }
                                    catch (Exception e)
                                    {
                                        logger.LogCritical(e, ErrorCodes.CyreTroDisconnectFailed + "." + stopResult.Status);
                                    }

                                    service.Stop();
                                }
                            }
                            finally
                            {
                                SetState(ConnectionState.Disconnected);
                            }
                        }
                    }
                    else
                    {
                        SetState(ConnectionState.Disconnected);
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, ErrorCodes.CyreTroStopVpnFailed);
                    service.Stop();
                    SetState(ConnectionState.Disconnected);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, ErrorCodes.CyreTroStopVpnFailed);
                SetState(ConnectionState.Disconnected);
            }
        }
        finally
        {
            // Makes sure every path out of StopVpn, including the early returns, ends in Disconnected.
            if (state != ConnectionState.Disconnected)
            {
                SetState(ConnectionState.Disconnected);
            }
        }
    }

    private void EventReceived(object? sender, EventMessageEventArgs e)
    {
        if (pipe is null)
        {
            return;
        }

        // Runs both for pushed events and for the timer's synthetic ones, so the same state can
        // arrive many times.
        if (tunnelState != e.Message.StateCode)
        {
            logger.LogDebug($"CyreTro tunnel state changed from {tunnelState} to {e.Message.StateCode}");
        }

        oldState = tunnelState;
        tunnelState = e.Message.StateCode;

        switch (e.Message.StateCode)
        {
            case CyreTroState.STATE_NODE_FAILED:
                // StopVpn runs synchronously on the caller's thread, either the event worker or
                // the timer thread, and blocks it until the stop finishes.
                StopVpn(false).GetAwaiter().GetResult();
                break;
            case CyreTroState.STATE_BACKEND_FAILED:
                StopVpn(false).GetAwaiter().GetResult();
                break;
            case CyreTroState.STATE_CONNECTING:
                // A CONNECTING after CONNECTED is taken as a reconnect and does not change the
                // reported state.
                if (oldState != CyreTroState.STATE_CONNECTED)
                {
                    SetState(ConnectionState.Connecting);
                }

                break;
            case CyreTroState.STATE_CONNECTED:
                // CONNECTED is reported only on the step from CONNECTING, so repeated CONNECTED
                // polls do nothing.
                if (oldState == CyreTroState.STATE_CONNECTING)
                {
                    SetState(ConnectionState.Connected);
                }

                break;
            case CyreTroState.STATE_DISCONNECTED:
                if (disconnectedDoubleCheck)
                {
                    stateTimer.Stop();
                    StopVpn(false).GetAwaiter().GetResult();
                    pipe = null;

                    SetState(ConnectionState.Disconnected);
                }

                break;
            case CyreTroState.STATE_AUTH_FAILED:
                logger.LogCritical(ErrorCodes.CyreTroAuthFailed);
                StopVpn(false).GetAwaiter().GetResult();
                // An authentication failure signs the user out after the tunnel stops.
                tokenStorage.LogOut(AuthorizationError.ANOTHER_PC);
                break;
            case CyreTroState.STATE_NOT_ALLOWED:
                logger.LogCritical(ErrorCodes.CyreTroNotAllowed);
                tunnelNotificationProxy.SetStatus(StatusCode.TunnelError);
                StopVpn(false).GetAwaiter().GetResult();
                break;
            case CyreTroState.UNKNOWN:
                break;
        }

        // Must come after the switch so the case above sees the previous message, not this one.
        disconnectedDoubleCheck = e.Message.StateCode == CyreTroState.STATE_DISCONNECTED;
    }

    private void StateTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Read once, because the event thread or a stop may clear the field while this tick runs.
        var commandPipe = pipe;
        if (commandPipe is null)
        {
            return;
        }

        // If the helper service stopped on its own, the tunnel is stopped instead of querying a
        // pipe nobody serves.
        if (service.Status != ServiceControllerStatus.Running)
        {
            logger.LogError(ErrorCodes.CyreTroServiceUnexpectedlyStopped);
            StopVpn(false).GetAwaiter().GetResult();
            return;
        }

        var status = commandPipe.GetStatusAsync().GetAwaiter().GetResult();
        if (status.Rx != null && status.Tx != null)
        {
            tunnelNotificationProxy.SetTraffic(status.Rx.Value, status.Tx.Value);
        }
        logger.LogDebug($"Status: {status}");

        // The polled state goes through the same path as pushed events.
        EventReceived(this, new EventMessageEventArgs(new() { State = status.State }));
    }

    private void SetState(ConnectionState newState)
    {
        // After a forced stop only Disconnected gets through. Repeated values are not forwarded to
        // the proxy, so listeners see only real changes.
        if (forceStop && newState != ConnectionState.Disconnected || state == newState)
        {
            return;
        }

        tunnelNotificationProxy.SetState(newState);
        state = newState;
    }
}
