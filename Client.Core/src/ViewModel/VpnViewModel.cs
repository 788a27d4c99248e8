/*
 * Connects a VpnMachine to the UI. The constructor subscribes to the machine's events and turns
 * them into property-change notifications. Connect, disconnect and reconnect run as background
 * tasks. Tunnel-state changes start or stop a stopwatch shown through a 100 ms dispatcher timer,
 * refresh the public IP through the client service's GeoIp calls, and raise desktop notifications.
 * Protocol or killswitch changes in settings while the tunnel is up or coming up open error pages.
 * Initialize must run after construction to attach the load screen and block until the machine is
 * initialized, and Dispose unhooks every handler the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Client.Core.Model;
using Client.Core.Model.Lang;
using Client.Core.ViewModel.Helpers;
using Client.Core.ViewModel.Specified;
using Client.Core.ViewModel.StateMachine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SDK.Backend;
using SDK.Backend.Model.Response;
using SDK.Backend.Responses;
using SDK.Client.IPC;
using SDK.Core;
using SDK.Core.IPC;
using SDK.Core.Tunnel;
using Timer = System.Threading.Timer;

namespace Client.Core.ViewModel;

public sealed class VpnViewModel : ViewModel
{
    /// <summary>
    /// Placeholder shown for the IP and traffic figures when no real value is available.
    /// </summary>
    private const string NOVALUE = "—";
    /// <summary>
    /// Used twice: as the delay before cancelling becomes possible while Connecting, and as the
    /// wait before the first GeoIp lookup after a state change.
    /// </summary>
    private const int MulticlickDelay = 500;

    private CountryViewModel<Location> activeCountry;
    private readonly ErrorViewModel criticalErrorPage;
    private bool canCancel;
    private Visibility locationSelectorVisibility;
    private LoadScreenViewModel loadScreen;

    /// <summary>
    /// Restarted in VpnConnected and stopped in VpnDisconnected; TimerCallback reads it to build
    /// TimeString.
    /// </summary>
    private readonly Stopwatch connectedStopWatch = new();
    private readonly TokenStorage tokenStorage;
    private readonly SDK.Backend.IClientService clientService;
    private readonly VpnMachine vpn;
    private readonly DispatcherTimer timer;
    private readonly Settings settings;
    private readonly ErrorViewModel errorPage;

    private VpnState state;
    private string timeString = string.Empty;
    private string ip = NOVALUE;
    private readonly PagesViewModel parent;
    /// <summary>
    /// One-shot timer armed in VpnTunnelStateChanged on Connecting; its callback runs on a
    /// thread-pool thread, not the UI thread.
    /// </summary>
    private readonly Timer canCancelDelayTimer;
    /// <summary>
    /// Last tunnel state handled by VpnTunnelStateChanged; used to skip repeated events and to
    /// suppress notifications when the previous state was Unknown.
    /// </summary>
    private ConnectionState oldState;
    private bool isDisposed;
    private bool showWireguardWarning;

    public VpnViewModel(PagesViewModel parent, ErrorViewModel errorPage, ErrorViewModel criticalErrorPage)
        : base(typeof(ILogger<VpnViewModel>))
    {
        clientService = ServiceProvider.GetRequiredService<IClientService>();
        tokenStorage = ServiceProvider.GetRequiredService<TokenStorage>();
        vpn = ServiceProvider.GetRequiredService<VpnMachine>();
        vpn.Connected += VpnConnected;
        vpn.Disconnected += VpnDisconnected;
        vpn.Loading += VpnLoading;
        vpn.IPCStateChanged += VpnIPCStateChanged;
        vpn.AvailableCountriesChanged += VpnCountriesChanged;
        vpn.TrafficChanged += VpnTrafficChanged;
        vpn.TunnelStateChanged += VpnTunnelStateChanged;
        vpn.ExceptionOccured += VpnExceptionOccured;
        vpn.MachineStateChanged += VpnMachineStateChanged;
        vpn.ErrorOccured += VpnErrorOccured;
        vpn.ShowWireguardWarning += VpnShowWireguardWarning;
        // Send priority on the UI dispatcher; each 100 ms tick only updates TimeString while the
        // tunnel is Connected.
        timer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(100) };
        canCancelDelayTimer = new Timer(_ =>
        {
            // Cancel is enabled only if, when the delay ends, the tunnel is still Connecting and
            // the machine is neither Initialized nor Connected, so a fast double click cannot
            // cancel at once.
            CanCancel = !CanConnect && !CanDisconnect && TunnelState == ConnectionState.Connecting;
        });
        this.parent = parent;
        settings = ServiceProvider.GetRequiredService<Settings>();
        settings.ProtocolChanged += SettingsProtocolChanged;
        settings.KillswitchChanged += SettingsKillswitchChanged;
        this.errorPage = errorPage;
        this.criticalErrorPage = criticalErrorPage;
        timer.Tick += TimerCallback;
        ConnectCommand = new DelegateCommand(Connect);
        DisconnectCommand = new DelegateCommand(Disconnect);
        ShowLocationSelectorCommand = new DelegateCommand(ShowLocationSelector);
        CloseLocationSelectorCommand = new DelegateCommand(CloseLocationSelector);
        CloseWireguardWarningCommand = new DelegateCommand(() => ShowWireguardWarning = false);

        // Static events keep a reference to this instance, so Dispose must remove both handlers.
        ViewModel.InternetProblemOccured += InternetProblemOccured;
        LocalizedResources.LanguageChanged += LanguageChanged;
    }

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ShowLocationSelectorCommand { get; }
    public ICommand CloseLocationSelectorCommand { get; }
    public ICommand CloseWireguardWarningCommand { get; }
    public bool IsConnected { get => vpn.TunnelState == ConnectionState.Connected; }

    public CountryViewModel<Location> ActiveCountry
    {
        get => activeCountry;
        set
        {
            // Null or a country with the same Alfa2 code is ignored, so reassigning the current
            // country neither saves settings nor triggers a reconnect.
            if (value == null || activeCountry?.Alfa2 == value.Alfa2)
            {
                return;
            }

            // The new country is stored, reported, persisted and handed to the machine before
            // Reconnect runs on the thread pool, so the reconnect uses it.
            activeCountry = value;
            CrashReportProvider.ReportData.Location = value.Alfa2;
            settings.LastCountry = value.Alfa2;
            vpn.Country = value;
            settings.Save();
            OnPropertyChanged(nameof(ActiveCountry));
            Task.Run(Reconnect);
        }
    }

    public IEnumerable<CountryViewModel<Location>> Countries
    {
        get => vpn.AvailableCountries;
    }

    public string Download
    {
        // Formatted by BytesToString, which falls back to NOVALUE.
        get => vpn.Rx.BytesToString(NOVALUE);
    }

    public string Upload
    {
        get => vpn.Tx.BytesToString(NOVALUE);
    }

    public string IP
    {
        get => ip;
        set
        {
            ip = value;
            OnPropertyChanged(nameof(IP));
        }
    }

    public bool CanChangeCountry
    {
        // Switching country is only offered in the two stable states, not while connecting or
        // disconnecting.
        get => vpn.TunnelState is ConnectionState.Connected or ConnectionState.Disconnected;
    }

    public bool CanConnect
    {
        get => state == VpnState.Initialized;
    }

    public bool CanDisconnect
    {
        get => state == VpnState.Connected;
    }

    /// <summary>
    /// True in every machine state other than Initialized and Connected, i.e. while a transition is
    /// in progress.
    /// </summary>
    public bool ShowCancel
    {
        get => !CanConnect && !CanDisconnect;
    }

    public bool CanCancel
    {
        get => canCancel;
        set
        {
            canCancel = value;
            OnPropertyChanged(nameof(CanCancel));
        }
    }

    public string StateString
    {
        // Resource key is built from the enum name, e.g. Connecting gives
        // "TunnelState.Connecting".
        get => LocalizedResources.GetString($"TunnelState.{TunnelState}");
    }

    public Visibility LocationSelectorVisibility
    {
        get => locationSelectorVisibility;
        set
        {
            locationSelectorVisibility = value;
            OnPropertyChanged(nameof(LocationSelectorVisibility));
        }
    }

    public ConnectionState TunnelState { get => vpn.TunnelState; }

    public string TimeString
    {
        get => timeString;
        set
        {
            timeString = value;
            OnPropertyChanged(nameof(TimeString));
        }
    }

    public VpnState State
    {
        get => state;
        // Raises change notifications for the derived flags too, since CanConnect, CanDisconnect
        // and ShowCancel all read state.
        private set
        {
            state = value;
            Logger.LogDebug("New state {State}", state);
            OnPropertyChanged(nameof(State));
            OnPropertyChanged(nameof(CanDisconnect));
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(ShowCancel));
        }
    }

    public bool ConnectButtonsEnabled
    {
        get => TunnelState is ConnectionState.Connected or ConnectionState.Disconnected;
    }

    public bool ShowWireguardWarning
    {
        get => showWireguardWarning;
        set
        {
            showWireguardWarning = value;
            OnPropertyChanged(nameof(ShowWireguardWarning));
        }
    }

    /// <summary>
    /// Blocks the calling thread until the machine has initialized, then reads the public IP
    /// synchronously; any GeoIp failure leaves IP at NOVALUE.
    /// </summary>
    public void Initialize(LoadScreenViewModel loadScreen)
    {
        this.loadScreen = loadScreen;
        vpn.InitializeAsync()
        .GetAwaiter()
        .GetResult();

        try
        {
            GeoIpResponse response = clientService.GeoIp();
            IP = response.Ip ?? NOVALUE;
            CrashReportProvider.ReportData.Country = response.Country;
        }
        catch
        {
            IP = NOVALUE;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The isDisposed flag makes a second Dispose call a no-op, so handlers are removed and the
        // machine disposed only once.
        if (disposing && !isDisposed)
        {
            vpn.Connected -= VpnConnected;
            vpn.Disconnected -= VpnDisconnected;
            vpn.Loading -= VpnLoading;
            vpn.IPCStateChanged -= VpnIPCStateChanged;
            vpn.AvailableCountriesChanged -= VpnCountriesChanged;
            vpn.TrafficChanged -= VpnTrafficChanged;
            vpn.TunnelStateChanged -= VpnTunnelStateChanged;
            vpn.ExceptionOccured -= VpnExceptionOccured;
            vpn.MachineStateChanged -= VpnMachineStateChanged;
            vpn.ErrorOccured -= VpnErrorOccured;
            vpn.ShowWireguardWarning -= VpnShowWireguardWarning;
            // The machine is disposed only after its handlers have been removed.
            vpn.Dispose();
            settings.ProtocolChanged -= SettingsProtocolChanged;
            settings.KillswitchChanged -= SettingsKillswitchChanged;
            timer.Stop();
            timer.Tick -= TimerCallback;
            ViewModel.InternetProblemOccured -= InternetProblemOccured;
            LocalizedResources.LanguageChanged -= LanguageChanged;
            canCancelDelayTimer.Dispose();
            isDisposed = true;
        }

        base.Dispose(disposing);
    }

    private void Connect()
    {
        // Runs on the thread pool so the UI thread is not blocked; the outcome arrives later
        // through the machine's events.
        Task.Run(vpn.ConnectAsync);
    }

    private void Disconnect()
    {
        // Cancel is disabled before the disconnect is queued so a second click cannot act on the
        // same request.
        CanCancel = false;
        Task.Run(vpn.DisconnectAsync);
    }

    private void TimerCallback(object sender, EventArgs e)
    {
        if (TunnelState == ConnectionState.Connected)
        {
            TimeSpan elapsedTime = connectedStopWatch.Elapsed;
            // Hours are not wrapped at 24: an elapsed time of 26 h 5 min 9 s gives "26:05:09".
            TimeString = ((int)elapsedTime.TotalHours) + elapsedTime.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Blocks its thread-pool thread until the machine finishes reconnecting.
    /// </summary>
    private void Reconnect() => vpn.ReconnectAsync().GetAwaiter().GetResult();

    private void InternetProblemOccured(object sender, SocketErrorEventArgs e)
    {
        // Only an established tunnel is torn down on an internet problem; other states are left
        // alone.
        if (TunnelState == ConnectionState.Connected)
        {
            Disconnect();
        }
    }

    private void SettingsProtocolChanged(object sender, ProtocolChangedEventArgs e)
    {
        // A dialog appears only while Connected or Connecting, and only if an explicit protocol
        // differs from the active one, or if Auto is chosen while the active protocol differs from
        // the token storage's best protocol.
        if ((vpn.TunnelState is ConnectionState.Connected or ConnectionState.Connecting)
            && ((e.Protocol != Protocol.Auto && e.Protocol != vpn.ActiveProtocol) ||
                (e.Protocol == Protocol.Auto && vpn.ActiveProtocol != tokenStorage.GetBestProtocol())))
        {
            criticalErrorPage.ShowError(
                "Error.SwitchingProtocol.Title",
                "Error.SwitchingProtocol.Description",
                "Error.SwitchingProtocol.Switch",
                "Error.SwitchingProtocol.Cancel",
                true,
                () =>
                {
                    // Switch: return to the default page, hide the dialog and reconnect so the new
                    // protocol takes effect.
                    parent.OpenDefaultPage();
                    criticalErrorPage.Hide();
                    Task.Run(Reconnect);
                },
                () =>
                {
                    // Cancel: the handler is detached while the old protocol is restored, so that
                    // change does not open this dialog again, then attached again.
                    settings.ProtocolChanged -= SettingsProtocolChanged;
                    settings.Protocol = e.OldProtocol;
                    settings.Save();
                    settings.ProtocolChanged += SettingsProtocolChanged;
                    criticalErrorPage.Hide();
                });
        }
    }

    private void SettingsKillswitchChanged(object sender, ValueEventArgs<bool?> e)
    {
        // Only an active or starting tunnel whose killswitch state differs from the new value gets
        // a notice; a null value selects the deactivated message.
        if (vpn.TunnelState is ConnectionState.Connected or ConnectionState.Connecting
            && vpn.KillswitchState != e.Value)
        {
            errorPage.ShowError("Notifications.Killswitch.Title", e.Value.GetValueOrDefault() ? "Notifications.Killswitch.Message.Activated" : "Notifications.Killswitch.Message.Deactivated", "General.Ok", null, false, errorPage.Hide, null);
        }
    }

    /// <summary>
    /// Marshalled to the UI dispatcher because it is also called from error-page callbacks, which
    /// may not run on the UI thread.
    /// </summary>
    private void CloseLocationSelector()
        => Application.Current.Dispatcher.Invoke(() => LocationSelectorVisibility = Visibility.Hidden);

    private void ShowLocationSelector()
        => Application.Current.Dispatcher.Invoke(() => LocationSelectorVisibility = Visibility.Visible);

    private void LanguageChanged(object sender, EventArgs e)
    {
        // Download, Upload and StateString are the strings built from localized resources, so they
        // are re-raised after a language switch.
        OnPropertyChanged(nameof(Download));
        OnPropertyChanged(nameof(Upload));
        OnPropertyChanged(nameof(StateString));
    }

    private void VpnLoading(object sender, ValueEventArgs<double> e)
    {
        // loadScreen stays null until Initialize sets it, so progress reported before that is
        // dropped.
        if (loadScreen != null)
        {
            loadScreen.Percent = e.Value;
        }
    }

    /// <summary>
    /// An async void event handler; the try/catch keeps GeoIp failures from escaping it, and any
    /// failure sets IP to NOVALUE.
    /// </summary>
    private async void VpnDisconnected(object sender, EventArgs e)
    {
        timer.Stop();
        connectedStopWatch.Stop();
        TimeString = string.Empty;

        try
        {
            GeoIpResponse response = await clientService.GeoIpAsync()
                                                        .ConfigureAwait(false);
            IP = response.Ip ?? NOVALUE;
        }
        catch
        {
            IP = NOVALUE;
        }
    }

    private void VpnConnected(object sender, EventArgs e)
    {
        // Restart resets the elapsed time to zero; calling TimerCallback directly fills TimeString
        // at once, when the tunnel is already Connected, instead of after the first 100 ms tick.
        connectedStopWatch.Restart();
        TimerCallback(this, new EventArgs());
        timer.Start();
    }

    private async void VpnTunnelStateChanged(object sender, ConnectionStateChangedEventArgs e)
    {
        // An event that leaves the tunnel in the state already handled is ignored.
        if (oldState == vpn.TunnelState)
        {
            return;
        }

        OnPropertyChanged(nameof(TunnelState));
        OnPropertyChanged(nameof(ConnectButtonsEnabled));
        OnPropertyChanged(nameof(StateString));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(CanChangeCountry));
        Logger.LogDebug(
            "[VpnTunnelStateChanged] new state '{ConnectionState}' with localized value '{StateString}'",
            vpn.TunnelState, StateString);

        // Disarms any pending one-shot from an earlier Connecting so it cannot enable cancel in a
        // later state.
        canCancelDelayTimer.Change(-1, -1);
        if (vpn.TunnelState != ConnectionState.Connecting)
        {
            CanCancel = false;
        }

        switch (vpn.TunnelState)
        {
            case ConnectionState.Connecting:
                // Armed with no period, so the callback fires once after MulticlickDelay.
                canCancelDelayTimer.Change(MulticlickDelay, -1);
                break;
            case ConnectionState.Connected:
                try
                {
                    // Fire and forget: the handler goes on to the notification at once, which is
                    // passed whatever IP holds at that moment.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(MulticlickDelay).ConfigureAwait(false);
                            GeoIpResponse response = await clientService.GeoIpAsync().ConfigureAwait(false);

                            // If the lookup still returns the address already shown, it waits one
                            // second and queries once more, keeping that second answer even if it
                            // matches again.
                            if (IP == response.Ip)
                            {
                                await Task.Delay(1000).ConfigureAwait(false);
                                response = await clientService.GeoIpAsync().ConfigureAwait(false);
                            }
                            IP = response.Ip ?? NOVALUE;
                        }
                        catch
                        {
                            IP = NOVALUE;
                        }
                    });
                }
                catch
                {
                    IP = NOVALUE;
                }

                // No notification when the previous state was Unknown.
                if (settings.ShowNotifications && oldState != ConnectionState.Unknown)
                {
                    NotificationHelper.Helper.Connected(
                    vpn.Country,
                    IP);
                }

                break;
            case ConnectionState.Disconnected:
                try
                {
                    // Unlike the Connected case, this lookup is awaited inline, so oldState is
                    // updated only after the IP refresh finishes.
                    await Task.Delay(MulticlickDelay).ConfigureAwait(false);
                    GeoIpResponse response = await clientService.GeoIpAsync().ConfigureAwait(false);
                    if (IP == response.Ip)
                    {
                        await Task.Delay(1000).ConfigureAwait(false);
                        response = await clientService.GeoIpAsync().ConfigureAwait(false);
                    }
                    IP = response.Ip ?? NOVALUE;
                }
                catch
                {
                    IP = NOVALUE;
                }

                if (settings.ShowNotifications && oldState != ConnectionState.Unknown)
                {
                    NotificationHelper.Helper.Disconnected();
                }

                break;
            case ConnectionState.Disconnecting:
                break;
            default:
                // For any other state, the IP is refreshed and a disconnect notice shown only when
                // notifications are on and the previous state was not Unknown.
                if (oldState != ConnectionState.Unknown && settings.ShowNotifications)
                {
                    try
                    {
                        GeoIpResponse response = await clientService.GeoIpAsync().ConfigureAwait(false);
                        IP = response.Ip ?? NOVALUE;
                    }
                    catch
                    {
                        IP = NOVALUE;
                    }

                    NotificationHelper.Helper.Disconnected();
                }

                break;
        }

        // Recorded last, so the checks above compare against the state from before this event.
        oldState = vpn.TunnelState;
    }

    private void VpnTrafficChanged(object sender, TrafficChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Download));
        OnPropertyChanged(nameof(Upload));
    }

    private void VpnCountriesChanged(object sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Countries));
        // Through the ActiveCountry setter, this triggers a save and reconnect only when the
        // machine's country differs from the current one and is not null.
        ActiveCountry = vpn.Country;
    }

    private void VpnExceptionOccured(object sender, ExceptionEventArgs e)
    {
        Exception exception = e.Exception;
        // Localized exceptions show their own message and report flag; any other exception shows
        // the generic "Error.Default" page.
        if (exception is LocalizedException localizedException)
        {
            // Error pages are UI objects, so both paths run synchronously on the application
            // dispatcher.
            Application.Current.Dispatcher.Invoke(ShowException);
        }
        else
        {
            Application.Current.Dispatcher.Invoke(ShowTechnicalException);
        }

        void ShowException()
        {
            errorPage.ShowError(localizedException.Message, localizedException.ReportError);
            Logger.LogError(localizedException.InnerException ?? localizedException, e.ErrorCode);
        }

        void ShowTechnicalException()
        {
            errorPage.ShowError("Error.Default", true);
            Logger.LogError(exception.InnerException ?? exception, e.ErrorCode);
        }
    }

    private void VpnIPCStateChanged(object sender, IPCStateChangedEventArgs e)
    {
        switch (e.State)
        {
            case IPCState.Up:
                NotificationHelper.Helper.Success("Notifications.Service.Up");
                // When the service comes back up, a success notice is shown and the load screen is
                // started again through the parent's parent.
                parent.Parent.LoadScreen.Initialize();
                break;
            case IPCState.Down:
                try
                {
                    // Synchronous lookup on the event's thread; any failure sets NOVALUE.
                    IP = clientService.GeoIp().Ip ?? NOVALUE;
                }
                catch
                {
                    IP = NOVALUE;
                }

                NotificationHelper.Helper.Error("Notifications.Service.Down");
                break;
        }
    }

    /// <summary>
    /// The event payload is not used; the machine's current MachineState is read instead.
    /// </summary>
    private void VpnMachineStateChanged(object sender, ValueEventArgs<VpnState> e) => State = vpn.MachineState;

    private void VpnErrorOccured(object sender, ErrorOccuredEventArgs e)
    {
        // Only tunnel errors are handled; any other status code is ignored here.
        if (e.Status == StatusCode.TunnelError)
        {
            try
            {
                // The access token is refreshed synchronously; if no valid user remains signed in
                // afterwards, no dialog is shown.
                tokenStorage.RefreshAccessToken().GetAwaiter().GetResult();
                if (!tokenStorage.IsValidUserSignedIn)
                {
                    return;
                }
            }
            catch
            {
                // A failed refresh shows the critical page with no specific message instead of the
                // not-allowed dialog.
                criticalErrorPage.ShowError((string)null, true);
                return;
            }

            // Its only action returns to the default page and opens the location selector so
            // another country can be picked.
            criticalErrorPage.ShowError(
                null,
                "Error.Tunnel.NotAllowed.Description",
                "Error.Tunnel.NotAllowed.ChangeLocation",
                null,
                true,
                () =>
                {
                    parent.OpenDefaultPage();
                    ShowLocationSelector();
                    criticalErrorPage.Hide();
                },
                null);
        }
    }

    private void VpnShowWireguardWarning(object sender, EventArgs e)
    {
        ShowWireguardWarning = true;
    }
}
