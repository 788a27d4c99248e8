using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Client.Core.Model;
using Client.Core.Model.IPC;
using Client.Core.Model.IPC.Controllers;
using Client.Core.Model.IPC.Pipes;
using Client.Core.ViewModel.Helpers;
using Client.Core.ViewModel.StateMachine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SDK.Core;
using SDK.Core.IPC.Providers;
using SDK.Core.Tunnel;

namespace Client.Core.ViewModel
{
    /// <summary>
    /// View model of the main window. It owns the load, login and pages screens, starts the first
    /// load off the UI thread, switches between the login screen and the pages as the session
    /// changes, and serves the sign-in deep links that another copy of the app sends over the
    /// protocol-handler pipe. The subscription, trial and internet-error prompts of the session
    /// are shown on the error screen, above the login screen.
    /// </summary>
    public sealed class MainViewModel : ViewModel
    {
        private const double DefaultWindowsHeight = 600;

        private readonly TokenStorage tokenStorage;
        private readonly LoginController loginController;
        private readonly PipeServer pipeServer;

        /// <summary>
        /// Completed by the end of the first load; a deep link that arrives earlier waits for it,
        /// since the token storage is initialized during the load.
        /// </summary>
        private readonly TaskCompletionSource<bool> firstLoad = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private Visibility awaiterVisibility = Visibility.Hidden;
        private double windowsHeight = DefaultWindowsHeight;
        private bool disposed;

        /// <summary>
        /// 1 once this session's plan has been looked at on sign-in; back to 0 on sign-out.
        /// </summary>
        private int planChecked;

        public MainViewModel()
            : base(typeof(ILogger<MainViewModel>))
        {
            tokenStorage = ServiceProvider.GetRequiredService<TokenStorage>();

            // The load screen reads ErrorScreen from the background worker its constructor starts,
            // so ErrorScreen is set first.
            ErrorScreen = ServiceProvider.GetRequiredService<ErrorViewModel>();
            LoginScreen = new LoginViewModel();
            PagesScreen = new PagesViewModel(this);

            tokenStorage.SignedIn += TokenStorageSignedIn;
            tokenStorage.SignedOut += TokenStorageSignedOut;
            tokenStorage.TokenExpired += TokenStorageSignedOut;
            tokenStorage.SubscriptionExpired += TokenStorageSubscriptionExpired;
            tokenStorage.SocketErrorOccured += TokenStorageSocketErrorOccured;

            // The protocol-handler server: deep links come in as Login.Complete requests.
            loginController = new LoginController(ServiceProvider.GetRequiredService<ILogger<LoginController>>());
            loginController.Completed += LoginCompleted;
            var controllerProvider = new ControllerProvider(ServiceProvider).Register(loginController);
            pipeServer = new PipeServer(controllerProvider, ServiceProvider.GetRequiredService<ILogger<PipeServer>>());
            pipeServer.Start(Settings.ProtocolHandlerPipeName);

            LoadScreen = new LoadScreenViewModel(this, Load);

            // The load blocks on the service and marshals to the UI thread itself, so it runs on
            // the thread pool.
            Task.Run(LoadScreen.Initialize);
        }

        public ErrorViewModel ErrorScreen { get; }

        public LoadScreenViewModel LoadScreen { get; }

        public LoginViewModel LoginScreen { get; }

        public PagesViewModel PagesScreen { get; }

        public Visibility AwaiterVisibility
        {
            get => awaiterVisibility;
            set
            {
                awaiterVisibility = value;
                OnPropertyChanged(nameof(AwaiterVisibility));
            }
        }

        public double WindowsHeight
        {
            get => windowsHeight;
            set
            {
                windowsHeight = value;
                OnPropertyChanged(nameof(WindowsHeight));
            }
        }

        /// <summary>
        /// Stops the VPN, ends the session and shows the login screen.
        /// </summary>
        public void LogOut()
        {
            var vpn = ServiceProvider.GetRequiredService<VpnMachine>();
            if (vpn.TunnelState is ConnectionState.Connected or ConnectionState.Connecting)
            {
                vpn.DisconnectAsync().GetAwaiter().GetResult();
            }

            tokenStorage.LogOut();
            LoginScreen.Show();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                pipeServer.Dispose();
                loginController.Completed -= LoginCompleted;
                tokenStorage.SignedIn -= TokenStorageSignedIn;
                tokenStorage.SignedOut -= TokenStorageSignedOut;
                tokenStorage.TokenExpired -= TokenStorageSignedOut;
                tokenStorage.SubscriptionExpired -= TokenStorageSubscriptionExpired;
                tokenStorage.SocketErrorOccured -= TokenStorageSocketErrorOccured;
                PagesScreen.Vpn?.Dispose();
                PagesScreen.Dispose();
                LoadScreen.Dispose();
                LoginScreen.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The load: the pages and the VPN machine are initialized (the load screen reaches 100),
        /// then the default page opens and the login screen shows unless a session exists. It runs
        /// at start and again each time the service comes back.
        /// </summary>
        private void Load(LoadScreenViewModel loadScreen)
        {
            loadScreen.Reset();
            try
            {
                PagesScreen.Initialize(loadScreen);
                PagesScreen.OpenDefaultPage();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "client.load_failed");
                loadScreen.Complete();
                Application.Current.Dispatcher.Invoke(() => ErrorScreen.ShowError("Error.BadInitError", true));
            }
            finally
            {
                UpdateLoginScreen();
                firstLoad.TrySetResult(true);
            }
        }

        private void UpdateLoginScreen()
        {
            if (tokenStorage.IsValidUserSignedIn || tokenStorage.IsSignedIn)
            {
                LoginScreen.Hide();
            }
            else
            {
                LoginScreen.Show();
            }
        }

        /// <summary>
        /// SignedIn comes again on every token refresh, so the plan is looked at once a session, on
        /// the first answer the backend gave: an account with no entitlements is offered the trial
        /// when it has one, else told that its subscription is inactive.
        /// </summary>
        private void TokenStorageSignedIn(object sender, EventArgs e)
        {
            LoginScreen.Hide();

            if (tokenStorage.StatusCode != HttpStatusCode.OK || Interlocked.Exchange(ref planChecked, 1) == 1 || tokenStorage.IsSubscribed())
            {
                return;
            }

            if (tokenStorage.IsTrialAvailable)
            {
                Application.Current.Dispatcher.Invoke(() => ErrorScreen.ShowError("Error.Trial.Title", "Error.Trial.Message", "Error.Trial.StartTrial", "Error.Trial.Skip", true, () =>
                {
                    ErrorScreen.Hide();
                    _ = Task.Run(StartTrial);
                }, ErrorScreen.Hide));
            }
            else
            {
                ShowInactiveSubscription();
            }
        }

        private void TokenStorageSignedOut(object sender, EventArgs e)
        {
            planChecked = 0;
            LoginScreen.Show();
        }

        private void TokenStorageSubscriptionExpired(object sender, EventArgs e) => ShowInactiveSubscription();

        /// <summary>
        /// The VPN page acts on the internet problem as on any other, and the user is told.
        /// </summary>
        private void TokenStorageSocketErrorOccured(object sender, SocketErrorEventArgs e)
        {
            RiseInternetProblemOccured(e.SocketError);
            Application.Current.Dispatcher.Invoke(() => ErrorScreen.ShowError("Error.NoInternetConnection", false));
        }

        /// <summary>
        /// The plan button opens the pricing page; the switch-user button ends the session.
        /// </summary>
        private void ShowInactiveSubscription()
        {
            Application.Current.Dispatcher.Invoke(() => ErrorScreen.ShowError("Error.InactiveSubscription.Title", "Error.InactiveSubscription.Message", "Error.InactiveSubscription.PlanBtn", "Error.InactiveSubscription.SwitchUserBtn", true, () =>
            {
                UriHelper.OpenInBrowser(UriHelper.ChoosePlan);
                ErrorScreen.Hide();
            }, () =>
            {
                ErrorScreen.Hide();
                LogOut();
            }));
        }

        private void StartTrial()
        {
            try
            {
                tokenStorage.StartTrial();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "client.trial.start_failed");
                Application.Current.Dispatcher.Invoke(() => ErrorScreen.ShowError("Error.Default", true));
            }
        }

        /// <summary>
        /// Raised on the pipe thread. A link that gave no refresh token (it could not be parsed)
        /// changes nothing; any other is handed to the token storage once the first load is done.
        /// </summary>
        private void LoginCompleted(object sender, CompletedEventArgs e)
        {
            if (e.Error && e.RefreshToken == null)
            {
                Logger.LogWarning("The sign-in link carries no credentials.");
                return;
            }

            _ = Task.Run(async () =>
            {
                await firstLoad.Task.ConfigureAwait(false);
                try
                {
                    tokenStorage.Authorize(e.Email ?? string.Empty, e.RefreshToken);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "client.deeplink.authorize_failed");
                    Application.Current.Dispatcher.Invoke(() => ErrorScreen.ShowError("Error.SignInAgainPls", true));
                }
            });
        }
    }
}
