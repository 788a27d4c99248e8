/*
 * Holds the progress value for the startup screen. On construction it starts a background check
 * for a downloaded installer newer than the running assembly. If one is found, the parent's error
 * screen shows an update prompt whose OK button hides the main window, launches the installer and
 * shuts the application down. Percent is capped at 100, and IsLoading stays true below that. The
 * onLoad callback runs only when Initialize is called.
 */
using Client.Core.Model;
using Client.Core.ViewModel.Helpers;
using Microsoft.Extensions.Logging;
using SDK.Core;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Client.Core.ViewModel
{
    public sealed class LoadScreenViewModel : ViewModel
    {
        public const double LOADDATAPERCENT = 33;
        public const double SIGNINPERCENT = 66;
        public const double GETLOCATIONSPERCENT = 99;

        private readonly BackgroundWorker bgworker;
        private readonly Action<LoadScreenViewModel> onLoad;
        private readonly MainViewModel parent;

        private double percent;

        public LoadScreenViewModel(MainViewModel parent, Action<LoadScreenViewModel> onLoad)
          : base(typeof(ILogger<LoadScreenViewModel>))
        {
            this.parent = parent;
            this.onLoad = onLoad;

            // The update check starts as soon as the view model is built and runs alongside the
            // rest of startup.
            bgworker = new BackgroundWorker();
            bgworker.DoWork += Bgworker_DoWork;
            bgworker.RunWorkerAsync();
        }

        public bool IsLoading => Percent < 100;

        public double Percent
        {
            get => percent;
            set
            {
                // Only the upper bound is capped, so a negative value is stored as given.
                if (value > 100)
                {
                    value = 100;
                }

                percent = value;
                OnPropertyChanged(nameof(Percent));
                // IsLoading is derived from Percent, so both notifications are raised together.
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public string Version => HostHelper.AppVersion;

        internal void Reset()
        {
            Percent = 0;
        }

        internal void Complete()
        {
            Percent = 100;
        }

        internal void Initialize()
        {
            onLoad(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handler is unhooked before the worker is disposed. Dispose is called after
                // that, mirroring the order used in the base.
                bgworker.DoWork -= Bgworker_DoWork;
                bgworker.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Failures are logged only as warnings, so a broken update check never stops startup.
        /// </summary>
        private void Bgworker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                CheckForUpdate();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[CheckForUpdate] failed");
            }
        }

        private bool CheckForUpdate()
        {
            try
            {
                // Installers are looked for in an "Updates" folder under the program data
                // directory. If that folder is missing, there is no update.
                string dirPath = Path.Combine(GlobalSettings.ProgramDataDirectoryPath, "Updates");
                if (!Directory.Exists(dirPath))
                {
                    return false;
                }

                (Version Version, string FilePath) installer =
                    new DirectoryInfo(dirPath)
                        .GetFiles("PribeLio_*.exe")
                        .Select(p =>
                        {
                            string fileName = p.Name;
                            // The range strips the nine-character name prefix and the
                            // four-character ".exe" suffix, so a file whose name ends in
                            // "2.3.1.0.exe" yields version 2.3.1.0. A name that does not parse as
                            // a version throws, and the outer catch ends the check with false.
                            var version = new Version(fileName[9..^4]);
                            return (Version: version, FilePath: p.FullName);
                        })
                        .OrderByDescending(p => p.Version)
                        .FirstOrDefault();

                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

                if (Quirks.ForceInstallUpdate || installer.Version > currentVersion)
                {
                    // Runs as the prompt's right-button callback. The main window is hidden first,
                    // then the installer is started with the temp folder as its working directory,
                    // and then the application shuts down. Disposing the Process object at the end
                    // of the block does not end the started installer.
                    Action errorAction = () =>
                    {
                        Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow.Hide());

                        string fileName = installer.FilePath;
                        using var process = new Process();

                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = fileName,
                            WorkingDirectory = Path.GetTempPath()
                        };
                        process.Start();

                        Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
                    };

                    // The prompt is shown on the UI thread because this code runs on the worker
                    // thread. The left button is hidden, so OK is the only choice.
                    Application.Current.Dispatcher.Invoke(() =>
                                                              parent.ErrorScreen
                                                                  .ShowError(
                                                                              "Error.UpdateApplication.Title",
                                                                              "Error.UpdateApplication.Message",
                                                                              "General.Ok",
                                                                              null,
                                                                              false,
                                                                              errorAction));

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "[CheckForUpdate] Could not check update.");
            }

            return false;
        }
    }
}
