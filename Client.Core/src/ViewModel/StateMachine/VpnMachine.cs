using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Client.Core.Model;
using Client.Core.Model.CrashReport;
using Client.Core.Model.SettingsPatcher;
using Client.Core.ViewModel.Helpers;
using Client.Core.ViewModel.Specified;
using Microsoft.Extensions.Logging;
using SDK.Backend;
using SDK.Backend.Model.Response;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;
using SDK.Client;
using SDK.Client.IPC;
using SDK.Core;
using SDK.Core.IPC;
using SDK.Core.IPC.Requests.VPN;
using SDK.Core.IPC.Responses;
using SDK.Core.Tunnel;

namespace Client.Core.ViewModel.StateMachine;

/// <summary>
/// The VPN state machine behind VpnViewModel. It connects the app to the service, loads the
/// locations, starts and stops the tunnel, and relays the service's events after updating its own
/// properties, so handlers read the new values.
/// </summary>
internal sealed class VpnMachine : IDisposable
{
    /// <summary>
    /// How long a reconnect waits for the old tunnel to go down before it starts the new one.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

    private readonly object lockObject = new();
    private readonly SemaphoreSlim initializeLock = new(1, 1);
    private readonly IVpnClient client;
    private readonly IClientService clientService;
    private readonly TokenStorage tokenStorage;
    private readonly Patcher patcher;
    private readonly Settings settings;
    private readonly CrashReportProvider crashReportProvider;
    private readonly ILogger<VpnMachine> logger;

    private IReadOnlyList<CountryViewModel<Location>> availableCountries = Array.Empty<CountryViewModel<Location>>();
    private IPCState ipcState = IPCState.None;
    private bool initializing;
    private bool disposed;

    public VpnMachine(
        IVpnClient client,
        IClientService clientService,
        TokenStorage tokenStorage,
        Patcher patcher,
        Settings settings,
        CrashReportProvider crashReportProvider,
        ILogger<VpnMachine> logger)
    {
        this.client = client;
        this.clientService = clientService;
        this.tokenStorage = tokenStorage;
        this.patcher = patcher;
        this.settings = settings;
        this.crashReportProvider = crashReportProvider;
        this.logger = logger;

        client.ConnectionStateChanged += ClientConnectionStateChanged;
        client.TrafficChanged += ClientTrafficChanged;
        client.IPCStateChanged += ClientIPCStateChanged;
        client.ErrorOccured += ClientErrorOccured;
        tokenStorage.SignedIn += TokenStorageSignedIn;
    }

    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler<ValueEventArgs<double>>? Loading;
    public event EventHandler<IPCStateChangedEventArgs>? IPCStateChanged;
    public event EventHandler? AvailableCountriesChanged;
    public event EventHandler<TrafficChangedEventArgs>? TrafficChanged;
    public event EventHandler<ConnectionStateChangedEventArgs>? TunnelStateChanged;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccured;
    public event EventHandler<ValueEventArgs<VpnState>>? MachineStateChanged;
    public event EventHandler<ErrorOccuredEventArgs>? ErrorOccured;
    public event EventHandler? ShowWireguardWarning;

    /// <summary>
    /// The tunnel state the service reported last; Unknown until the first report.
    /// </summary>
    public ConnectionState TunnelState { get; private set; } = ConnectionState.Unknown;

    /// <summary>
    /// The location the next connection goes to.
    /// </summary>
    public CountryViewModel<Location> Country { get; set; }

    /// <summary>
    /// One entry per location the backend offers.
    /// </summary>
    public IEnumerable<CountryViewModel<Location>> AvailableCountries => availableCountries;

    public long Rx { get; private set; }

    public long Tx { get; private set; }

    /// <summary>
    /// The protocol of the tunnel started last (Auto already resolved).
    /// </summary>
    public Protocol ActiveProtocol { get; private set; }

    /// <summary>
    /// The kill switch setting the tunnel started last was started with.
    /// </summary>
    public bool? KillswitchState { get; private set; }

    public VpnState MachineState { get; private set; } = VpnState.NotInitialized;

    private static string WireGuardBinPath => Path.Combine(AppContext.BaseDirectory, "wireguard.exe");

    private static string CyreTroBinPath => Path.Combine(AppContext.BaseDirectory, "cyretro.exe");

    /// <summary>
    /// Connects to the service, hands the session it holds to the token storage, patches and
    /// saves the settings, and loads the locations. Runs again whenever the service comes back
    /// (IPC Up); calls never overlap.
    /// </summary>
    public async Task InitializeAsync()
    {
        await initializeLock.WaitAsync().ConfigureAwait(false);
        initializing = true;
        try
        {
            SetMachineState(VpnState.Initializing);

            AuthorizationResult? authorization;
            try
            {
                authorization = await client.ConnectAsync(new ConnectConfiguration(
                    WireGuardBinPath,
                    CyreTroBinPath,
                    HostHelper.AppVersion,
                    Settings.InstallationUUID)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SetMachineState(VpnState.NotInitialized);
                RaiseException(new LocalizedException("Error.VpnServiceDown", false, ex), "client.vpn.service_down");
                return;
            }

            // A repeated call drops the subscriptions of the previous one before it subscribes
            // again.
            tokenStorage.Dispose();
            tokenStorage.Initialize(client, authorization);

            // The client answers null both for "no session" and for a service it cannot reach;
            // a handshake tells them apart. The load goes on when the service comes up (IPC Up).
            if (authorization == null
                && (await client.HandshakeAsync().ConfigureAwait(false)).ResponseResult != ResponseResult.SUCCESS)
            {
                SetMachineState(VpnState.NotInitialized);
                RaiseException(new LocalizedException("Error.VpnServiceDown", false), "client.vpn.service_down");
                return;
            }

            RaiseLoading(LoadScreenViewModel.LOADDATAPERCENT);

            // The migrations read the sign-in state, so they run after the session is known.
            patcher.Update(settings);
            settings.Save();
            RaiseLoading(LoadScreenViewModel.SIGNINPERCENT);

            if (tokenStorage.IsSignedIn)
            {
                await LoadLocationsAsync().ConfigureAwait(false);
            }

            RaiseLoading(LoadScreenViewModel.GETLOCATIONSPERCENT);

            // The service may already run a tunnel, started before the app.
            ConnectionState state = client.ConnectionState;
            if (state != TunnelState)
            {
                UpdateTunnelState(state);
            }

            SetMachineState(MachineStateFor(state));
        }
        finally
        {
            initializing = false;
            initializeLock.Release();
        }
    }

    /// <summary>
    /// Starts the VPN to <see cref="Country"/> with the protocol and kill switch of the settings.
    /// Does nothing unless the machine is ready to connect.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (MachineState != VpnState.Initialized)
        {
            return;
        }

        var location = Country?.Location;
        if (location == null)
        {
            RaiseException(new LocalizedException("Error.NoVpnLocation", true), "client.vpn.no_location");
            return;
        }

        if (location.Nodes == null || location.Nodes.Count == 0)
        {
            RaiseException(new LocalizedException("Error.NoServersForLocation", true), "client.vpn.no_servers");
            return;
        }

        lock (lockObject)
        {
            // Checked again under the lock, so two clicks start one connection.
            if (MachineState != VpnState.Initialized)
            {
                return;
            }

            MachineState = VpnState.Connecting;
        }

        MachineStateChanged?.Invoke(this, new ValueEventArgs<VpnState>(VpnState.Connecting));

        Protocol protocol = settings.Protocol == Protocol.Auto ? tokenStorage.GetBestProtocol() : settings.Protocol;
        if (protocol == Protocol.WireGuard && !tokenStorage.IsSubscribed(Protocol.WireGuard))
        {
            ShowWireguardWarning?.Invoke(this, EventArgs.Empty);
        }

        ActiveProtocol = protocol;
        KillswitchState = settings.Killswitch;
        crashReportProvider.ReportData.Tunnel = protocol.ToString();
        crashReportProvider.ReportData.Node = location.Nodes[0];

        try
        {
            var response = await client.StartVpnAsync(new StartVpnRequest(
                protocol,
                new Collection<string>(location.Nodes.ToList()),
                location.Id,
                Guid.NewGuid(),
                settings.Killswitch)).ConfigureAwait(false);

            // A disconnect during the start has already moved the machine on; the failed start
            // it causes is no error.
            if ((response == null || !response.IsSuccess || response.ResponseResult != ResponseResult.SUCCESS)
                && MachineState == VpnState.Connecting)
            {
                SetMachineState(MachineStateFor(client.ConnectionState));
                RaiseException(new InvalidOperationException("The service did not start the VPN."), "client.vpn.start_failed");
            }
        }
        catch (Exception ex)
        {
            if (MachineState == VpnState.Connecting)
            {
                SetMachineState(MachineStateFor(client.ConnectionState));
            }

            RaiseException(ex, "client.vpn.start_failed");
        }
    }

    /// <summary>
    /// Stops the VPN; also cancels a connection in progress. Does nothing unless connected or
    /// connecting.
    /// </summary>
    public async Task DisconnectAsync()
    {
        lock (lockObject)
        {
            if (MachineState is not (VpnState.Connecting or VpnState.Connected))
            {
                return;
            }

            MachineState = VpnState.Disconnecting;
        }

        MachineStateChanged?.Invoke(this, new ValueEventArgs<VpnState>(VpnState.Disconnecting));

        try
        {
            var response = await client.StopVpnAsync().ConfigureAwait(false);
            if (response == null || !response.IsSuccess || response.ResponseResult != ResponseResult.SUCCESS)
            {
                RaiseException(new LocalizedException("Error.StopVpnFailed", true), "client.vpn.stop_failed");
            }
        }
        catch (Exception ex)
        {
            RaiseException(new LocalizedException("Error.StopVpnFailed", true, ex), "client.vpn.stop_failed");
        }

        // A tunnel that never came up sends no further state, so the machine follows the state
        // the client holds now; later tunnel reports move it on.
        if (MachineState == VpnState.Disconnecting)
        {
            SetMachineState(MachineStateFor(client.ConnectionState), force: true);
        }
    }

    /// <summary>
    /// Stops the tunnel and starts it again (for a new location or protocol). Does nothing unless
    /// connected or connecting. The ThreeTimeReconnect quirk repeats it three times.
    /// </summary>
    public async Task ReconnectAsync()
    {
        int times = Quirks.ThreeTimeReconnect ? 3 : 1;
        for (int i = 0; i < times; i++)
        {
            if (MachineState is not (VpnState.Connected or VpnState.Connecting))
            {
                return;
            }

            await DisconnectAsync().ConfigureAwait(false);

            var stopwatch = Stopwatch.StartNew();
            while (MachineState != VpnState.Initialized && stopwatch.Elapsed < StopTimeout)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }

            await ConnectAsync().ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        client.ConnectionStateChanged -= ClientConnectionStateChanged;
        client.TrafficChanged -= ClientTrafficChanged;
        client.IPCStateChanged -= ClientIPCStateChanged;
        client.ErrorOccured -= ClientErrorOccured;
        tokenStorage.SignedIn -= TokenStorageSignedIn;
    }

    private static VpnState MachineStateFor(ConnectionState state) => state switch
    {
        ConnectionState.Connected => VpnState.Connected,
        ConnectionState.Connecting or ConnectionState.Waiting => VpnState.Connecting,
        ConnectionState.Disconnecting => VpnState.Disconnecting,
        _ => VpnState.Initialized
    };

    /// <summary>
    /// Loads the locations through BackendInvoke (token refresh and retry included) and picks the
    /// saved country, else the first one.
    /// </summary>
    private async Task LoadLocationsAsync()
    {
        IReadOnlyCollection<Location> locations;
        try
        {
            LocationsResponse response = await ViewModel.BackendInvoke<LocationsParameters, LocationsResponse>(
                clientService.LocationsAsync,
                () => new LocationsParameters(tokenStorage.AccessToken, GlobalSettings.ProjectId),
                tokenStorage,
                logger).ConfigureAwait(false);

            // A socket failure has already been reported (InternetProblemOccured), and a 401 or
            // 403 has ended the session; any other failure is the backend's.
            if (response.StatusCode != HttpStatusCode.OK || response.SocketCode != SocketError.Success)
            {
                logger.LogWarning("Cannot load locations: {StatusCode}, {SocketCode}.", response.StatusCode, response.SocketCode);
                if (response.SocketCode == SocketError.Success
                    && response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
                {
                    RaiseException(new LocalizedException("Error.BackendServerUnavailable", true), "client.vpn.locations_failed");
                }

                return;
            }

            locations = Quirks.TestNoLocationsErrorReport ? Array.Empty<Location>() : response.Collection;
        }
        catch (Exception ex)
        {
            RaiseException(ex, "client.vpn.locations_failed");
            return;
        }

        if (locations == null || locations.Count == 0)
        {
            RaiseException(new LocalizedException("Error.NoVpnLocation", true), "client.vpn.no_locations");
            return;
        }

        var countries = locations
            .Select(location => new CountryViewModel<Location>(location.Country, null) { Location = location })
            .ToList();

        availableCountries = countries;
        Country = countries.FirstOrDefault(country => country.Alfa2 == settings.LastCountry) ?? countries[0];
        AvailableCountriesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetMachineState(VpnState state, bool force = false)
    {
        lock (lockObject)
        {
            if (MachineState == state && !force)
            {
                return;
            }

            MachineState = state;
        }

        MachineStateChanged?.Invoke(this, new ValueEventArgs<VpnState>(state));
    }

    private void RaiseLoading(double percent) => Loading?.Invoke(this, new ValueEventArgs<double>(percent));

    private void RaiseException(Exception exception, string errorCode) => ExceptionOccured?.Invoke(this, new ExceptionEventArgs(exception, errorCode));

    /// <summary>
    /// Stores the new tunnel state before raising, and moves the machine along with it. A stop in
    /// progress stays Disconnecting until the tunnel is down; while the machine initializes, the
    /// end of the initialization sets the machine state.
    /// </summary>
    private void UpdateTunnelState(ConnectionState state)
    {
        ConnectionState oldState = TunnelState;
        TunnelState = state;

        VpnState next = MachineStateFor(state);
        bool keep = MachineState is VpnState.NotInitialized or VpnState.Initializing
                    || (MachineState == VpnState.Disconnecting && next is VpnState.Connected or VpnState.Connecting);
        if (!keep)
        {
            SetMachineState(next);
        }

        TunnelStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(state));

        if (state == ConnectionState.Connected && oldState != ConnectionState.Connected)
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }
        else if (state is ConnectionState.Disconnected or ConnectionState.Failed
                 && oldState is ConnectionState.Connected or ConnectionState.Connecting or ConnectionState.Disconnecting or ConnectionState.Waiting)
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ClientConnectionStateChanged(object? sender, ConnectionStateChangedEventArgs e) => UpdateTunnelState(e.ConnectionState);

    private void ClientTrafficChanged(object? sender, TrafficChangedEventArgs e)
    {
        Rx = e.RX;
        Tx = e.TX;
        TrafficChanged?.Invoke(this, e);
    }

    private void ClientErrorOccured(object? sender, ErrorOccuredEventArgs e) => ErrorOccured?.Invoke(this, e);

    /// <summary>
    /// Relays Down once, and Up only when it follows a Down: the Up that the first connection
    /// brings is not a restored service, and an Up during an initialization is that
    /// initialization's own. The relay runs on the thread pool, because the Up handler restarts the
    /// load, which calls the client again.
    /// </summary>
    private void ClientIPCStateChanged(object? sender, IPCStateChangedEventArgs e)
    {
        IPCState previous = ipcState;
        ipcState = e.State;

        bool relay;
        if (e.State == IPCState.Down)
        {
            // Without the service nothing can be started or stopped until it is back, and the
            // tunnel state is unknown, as the client now reports it.
            SetMachineState(VpnState.NotInitialized);
            if (TunnelState != ConnectionState.Unknown)
            {
                UpdateTunnelState(ConnectionState.Unknown);
            }

            relay = previous != IPCState.Down;
        }
        else
        {
            relay = e.State == IPCState.Up && previous == IPCState.Down && !initializing;
        }

        if (relay)
        {
            _ = Task.Run(() => IPCStateChanged?.Invoke(this, e));
        }
    }

    /// <summary>
    /// A sign-in after a start without a session (the deep link) loads the locations that the
    /// start could not load.
    /// </summary>
    private void TokenStorageSignedIn(object? sender, EventArgs e)
    {
        if (initializing || availableCountries.Count > 0)
        {
            return;
        }

        _ = Task.Run(LoadLocationsAsync);
    }
}
