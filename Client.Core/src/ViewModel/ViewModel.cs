using Client.Core.Model;
using Client.Core.Model.CrashReport;
using Client.Core.Model.Lang;
using Client.Core.ViewModel.Helpers;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using SDK.Backend;
using SDK.Core;
using SDK.Backend.Parameters;
using SDK.Backend.Responses;

using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.IO;
using System.IO.Compression;
using System.Windows.Input;

namespace Client.Core.ViewModel
{
    /// <summary>
    /// <para>The basic implementation of the ViewModel.</para>
    /// <para>Presents INotifyPropertyChanged interface and the <see cref="ViewModel.InternetProblemOccured"/> event.</para>
    /// </summary>
    public abstract class ViewModel : Specified.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Rises if there are some socket problems occured while the view model sends data to an endpoint.
        /// </summary>
        public static event EventHandler<SocketErrorEventArgs> InternetProblemOccured;

        /// <summary>
        /// The window title.
        /// </summary>
        public string WindowTitle { get => LocalizedResources.GetString("Window.Title"); }

        /// <summary>
        /// The close view command. The view command hides the view window.
        /// </summary>
        public ICommand CloseCommand { get; protected set; }

        /// <summary>
        /// The minimize view command.
        /// </summary>
        public ICommand MinimizeCommand { get; private set; }

        /// <summary>
        /// The exit application command.
        /// </summary>
        public ICommand ExitCommand { get; private set; }

        /// <summary>
        /// The service <see cref="IClientService"/> reference.
        /// </summary>
        internal IClientService Client { get; }

        /// <summary>
        /// The view model logger reference.
        /// </summary>
        protected ILogger Logger { get; }

        /// <summary>
        /// The <see cref="Model.CrashReport.CrashReportProvider"/> instance.
        /// </summary>
        protected CrashReportProvider CrashReportProvider { get; }

        /// <summary>
        /// The service provider instance.
        /// </summary>
        protected IServiceProvider ServiceProvider { get => HostHelper.Host.Services; }

        /// <summary>
        /// Creates a new <seealso cref="ViewModel"/> object with logger resolving mechanism.
        /// </summary>
        /// <param name="loggerType">Logger type.</param>
        protected ViewModel(Type loggerType)
        {
            // Dependencies come from the global host, so the host must be built before any view
            // model is constructed. The logger is cast with "as", so a registered type that is not
            // an ILogger leaves Logger null.
            CrashReportProvider = ServiceProvider.GetRequiredService<CrashReportProvider>();
            Client = ServiceProvider.GetRequiredService<IClientService>();
            Logger = ServiceProvider.GetRequiredService(loggerType) as ILogger;
            CloseCommand = new DelegateCommand(p => Close());
            MinimizeCommand = new DelegateCommand(p => Minimize());
            ExitCommand = new DelegateCommand(p => Exit());
            // The static event holds a reference to this instance for as long as the handler stays
            // subscribed.
            LocalizedResources.LanguageChanged += LanguageChanged;
        }

        /// <summary>
        /// Runs one backend call. An expired token is refreshed first, and a 401 triggers one
        /// refresh and exactly one retry. Parameters come from a factory so every attempt builds a
        /// new request after any refresh. The last response received is always returned.
        /// </summary>
        internal static async Task<TResult> BackendInvoke<TParams, TResult>(Func<TParams, Task<TResult>> func, Func<TParams> parameters, TokenStorage tokenStorage, ILogger logger)
            where TParams : AuthorizedRequest
            where TResult : BackendResponse
        {
            if (tokenStorage.IsExpired)
            {
                await tokenStorage.RefreshAccessToken().ConfigureAwait(false);
            }

            TResult response = await func.Invoke(parameters.Invoke()).ConfigureAwait(false);

            // HTTP status is only examined when the socket layer reports success. Any socket
            // failure raises InternetProblemOccured and returns the response without touching the
            // session.
            if (response.SocketCode == SocketError.Success)
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        break;
                    case HttpStatusCode.Unauthorized:
                        logger.LogInformation($"{response.StatusCode}.{response.Result}. Refreshing access token.");
                        await tokenStorage.RefreshAccessToken().ConfigureAwait(false);

                        // If the refresh did not leave a valid signed-in user, the session is
                        // dropped and the original 401 is returned with no retry.
                        if (!tokenStorage.IsValidUserSignedIn)
                        {
                            logger.LogCritical($"client.refresh_token_failed.{response.StatusCode}.{response.Result}");
                            tokenStorage.LogOut();
                            return response;
                        }

                        response = await func.Invoke(parameters.Invoke()).ConfigureAwait(false);

                        // A second 401, or a 403 after the refresh, ends the session. A socket
                        // failure of the retry is raised as for the first attempt. Any other
                        // status from the retry is returned as-is.
                        if (response.SocketCode != SocketError.Success)
                        {
                            InternetProblemOccured?.Invoke(null, new SocketErrorEventArgs(response.SocketCode));
                        }
                        else if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                        {
                            logger.LogCritical($"client.access_token.authentication_failed.{response.StatusCode}.{response.Result}");
                            tokenStorage.LogOut();
                        }
                        break;
                    // A 403 on the first attempt signs out at once without trying a refresh.
                    case HttpStatusCode.Forbidden:
                        logger.LogError($"{response.StatusCode}.{response.Result}");
                        tokenStorage.LogOut();
                        break;
                    default:
                        logger.LogInformation($"{response.StatusCode}.{response.Result}");
                        break;
                }
            }
            else
            {
                // The sender is null because the event is static, so subscribers cannot tell which
                // view model raised it.
                InternetProblemOccured?.Invoke(null, new SocketErrorEventArgs(response.SocketCode));
            }

            return response;
        }

        /// <summary>
        /// Rises the <see cref="InternetProblemOccured"/> event.
        /// </summary>
        /// <param name="error"></param>
        protected static void RiseInternetProblemOccured(SocketError error) => InternetProblemOccured?.Invoke(null, new SocketErrorEventArgs(error));

        #region IDisposable pattern implementation
        private bool disposedValue;

        /// <summary>
        /// Allocated resources cleaning method.
        /// </summary>
        /// <param name="disposing">Represents whether the object would be disposed or not.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls harmless. Only the language handler is released here;
            // derived classes override this to add cleanup.
            if (!disposedValue)
            {
                LocalizedResources.LanguageChanged -= LanguageChanged;
                disposedValue = true;
            }
        }

        /// <summary>
        /// The object allocated resources cleaning method.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region private methods
        /// <summary>
        /// Builds an error report archive and sends it to an Administrator.
        /// </summary>
        protected void SendError()
        {
            string ArchiveFilePath = null;
            string TmpDirectoryPath = Path.Combine(Path.GetDirectoryName(HostHelper.LogFilePath), "tmp");
            string TmpClientLogFilePath = Path.Combine(TmpDirectoryPath, Path.GetFileName(HostHelper.LogFilePath));
            string TmpServiceLogFilePath = Path.Combine(TmpDirectoryPath, Path.GetFileName(HostHelper.ServiceLogFilePath));
            try
            {
                Directory.CreateDirectory(TmpDirectoryPath);

                File.Copy(HostHelper.LogFilePath, TmpClientLogFilePath);
                File.Copy(HostHelper.ServiceLogFilePath, TmpServiceLogFilePath);

                // The timestamp uses UTC and the invariant culture, so the file name does not
                // depend on the machine's time zone or locale.
                ArchiveFilePath = Path.Combine(TmpDirectoryPath, $"{Settings.InstallationUUID}_{DateTime.UtcNow.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture)}.zip");

                // ZipArchiveMode.Create cannot open an existing file, so a same-named archive is
                // removed first.
                if (File.Exists(ArchiveFilePath))
                {
                    File.Delete(ArchiveFilePath);
                }

                // The archive is disposed before upload so its contents are fully written and the
                // file handle is released.
                using (ZipArchive zipArchive = ZipFile.Open(ArchiveFilePath, ZipArchiveMode.Create))
                {
                    zipArchive.CreateEntryFromFile(TmpServiceLogFilePath, Path.GetFileName(TmpServiceLogFilePath));
                    zipArchive.CreateEntryFromFile(TmpClientLogFilePath, Path.GetFileName(TmpClientLogFilePath));
                }

                HttpResponseMessage response = Client.Feedback(
                    GlobalSettings.ProjectId,
                    Settings.InstallationUUID.ToString(),
                    "Crash report",
                    "On-load crash.",
                    GlobalSettings.SupportEmail,
                    ArchiveFilePath
                    );

                // A non-OK reply is turned into an exception so the outer catch logs it and the
                // finally block still cleans up.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new HttpRequestException(response.ReasonPhrase, null, response.StatusCode);
                }

                try
                {
                    File.Delete(TmpServiceLogFilePath);
                    // A null path marks the file as already deleted, so the finally block skips
                    // it.
                    TmpServiceLogFilePath = null;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Cannot delete the log file '{File}'", TmpServiceLogFilePath);
                }

                try
                {
                    File.Delete(ArchiveFilePath);
                    ArchiveFilePath = null;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Cannot delete the file '{File}'", ArchiveFilePath);
                }
            }
            catch (Exception ex)
            {
                // Failures inside the try are logged and not rethrown to the caller.
                Logger.LogError(ex, "client.error_report.failed");
            }
            finally
            {
                // The recursive delete also removes the client log copy, which has no separate
                // delete of its own.
                if (Directory.Exists(TmpDirectoryPath))
                {
                    Directory.Delete(TmpDirectoryPath, true);
                }

                if (TmpServiceLogFilePath is not null)
                {
                    try
                    {
                        File.Delete(TmpServiceLogFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug(ex, "Cannot delete the service log file '{File}'", TmpServiceLogFilePath);
                    }
                }

                if (ArchiveFilePath is not null)
                {
                    try
                    {
                        File.Delete(ArchiveFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug(ex, "Cannot delete the archive file '{File}'", ArchiveFilePath);
                    }
                }
            }
        }

        private static void Minimize()
        {
            // Dispatcher.Invoke lets the command run from any thread and blocks until the UI
            // thread has applied the change.
            Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow.WindowState = WindowState.Minimized);
        }

        private static void Close()
        {
            // Only the main window is hidden; the application keeps running until Exit.
            Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow.Hide());
        }

        private static void Exit()
        {
            Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
        }

        private void LanguageChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(WindowTitle));
        }
        #endregion
    }
}
