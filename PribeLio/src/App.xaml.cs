/*
 * Application entry point: handles setup switches, deep-link relays and the normal windowed start.
 * OnStartup registers icons and pages with HostHelper, then reads the first command-line argument.
 * "-INSTALL" and "-UNINSTALL" write or remove the URL-protocol registry keys and shut down.
 * "-INIT" and "--" go through Run, which may start a fresh copy of the executable and pushes
 * deep-link credentials to it over a named pipe; no argument leads to the single-instance check
 * and the MainWindow. ChangeTheme swaps merged resource dictionaries between themes by position.
 */
using Client.Core.Model;
using Client.Core.Model.IPC;
using Client.Core.Model.IPC.Requests;
using Client.Core.ViewModel.Helpers;
using Client.Core.ViewModel.Specified;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SDK.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SDK.Core.IPC.Pipes;
using System.Windows;

namespace PribeLio
{
    public partial class App : Application, Client.Core.IApplication, IDisposable
    {
        /// <summary>
        /// Names the mutex that Run probes, and is the key passed to
        /// ApplicationRunner.RunSingleInstance.
        /// </summary>
        private const string InstanceID = "87011216-354F-4136-9456-BFBFC9B1A602";
        /// <summary>
        /// Milliseconds Run sleeps after launching a new process, before it tries the pipe.
        /// </summary>
        private const int DelayAfterStart = 1000;
        private const string INSTALL = "-INSTALL";
        private const string UNINSTALL = "-UNINSTALL";
        private const string INIT = "-INIT";
        /// <summary>
        /// The registry command written by -INSTALL puts this switch before the URL, so links of
        /// that scheme arrive here as two arguments.
        /// </summary>
        private const string DEEPLINK = "--";
        /// <summary>
        /// Total milliseconds Run keeps retrying the pipe connection before it gives up.
        /// </summary>
        private const int ConnectionTimeout = 30000;
        /// <summary>
        /// Read only in builds whose name does not contain "RELEASE".
        /// </summary>
        private const string QuirkPath = "c:\\temp\\pribelio-quirks.json";

        internal static string Version => typeof(App).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

        /// <summary>
        /// Created only on the no-argument and -INIT paths, so it can still be null when Dispose or
        /// OnExit runs.
        /// </summary>
        private MainWindow? mainWindow;
        private bool disposedValue;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public void ChangeTheme(ThemeViewModel newTheme, ThemeViewModel oldTheme)
        {
            if (newTheme == null) throw new ArgumentNullException(nameof(newTheme));
            if (oldTheme == null) throw new ArgumentNullException(nameof(oldTheme));

            // The new list is built first and the collection is cleared afterwards, so the loop
            // never changes the collection it is reading.
            var newDictionaries = new List<ResourceDictionary>();
            foreach (var dict in Resources.MergedDictionaries)
            {
                var oldThemeDictionaries = PribeLio.Resources.Styles.Themes.ThemeHelper.Dictionaries[oldTheme.Key];
                var newThemeDictionaries = PribeLio.Resources.Styles.Themes.ThemeHelper.Dictionaries[newTheme.Key];

                // Matches on Source and keeps the position. For example, a merged dictionary equal
                // to the third entry of the old theme is replaced by the third entry of the new
                // theme, so both themes' lists must be in the same order.
                var oldDictionary = oldThemeDictionaries.Select((p, i) => new { Item = p, Index = i }).FirstOrDefault(p => p.Item.Source == dict.Source);
                if (oldDictionary?.Item != null)
                {
                    newDictionaries.Add(newThemeDictionaries[oldDictionary.Index]);
                    continue;
                }

                // Dictionaries that belong to no theme list are carried over unchanged.
                newDictionaries.Add(dict);
            }

            Resources.MergedDictionaries.Clear();
            foreach (var dict in newDictionaries)
            {
                Resources.MergedDictionaries.Add(dict);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    mainWindow?.Dispose();
                }

                disposedValue = true;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (!GlobalSettings.Build.Contains("RELEASE", StringComparison.OrdinalIgnoreCase))
            {
                Quirks.Load(QuirkPath);
            }
            // Relative paths resolve from the executable's folder, whatever folder the process was
            // launched from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);
            // Each key registered here can later be resolved to the control type through
            // HostHelper.
            HostHelper.RegisterControl<Resources.Icons.Shield>("icon.vpn");
            HostHelper.RegisterControl<Resources.Icons.Settings>("icon.settings");
            HostHelper.RegisterControl<Resources.Icons.Settings2>("icon.settings2");
            HostHelper.RegisterControl<Resources.Icons.Question>("icon.question");
            HostHelper.RegisterControl<Resources.Icons.Feedback>("icon.feedback");
            HostHelper.RegisterControl<Resources.Icons.Person>("icon.person");
            HostHelper.RegisterControl<Resources.Icons.Close>("icon.close");
            HostHelper.RegisterControl<Resources.Icons.Warning>("icon.warning");
            HostHelper.RegisterControl<Resources.Icons.Warning2>("icon.warning2");
            HostHelper.RegisterControl<Controls.Pages.VpnControl>("control.vpn");
            HostHelper.RegisterControl<Controls.Pages.SettingsControl>("control.settings");
            HostHelper.RegisterControl<Controls.Pages.FaqControl>("control.faq");
            HostHelper.RegisterControl<Controls.Pages.FeedbackControl>("control.feedback");

            var logger = HostHelper.Host.Services.GetRequiredService<ILogger<App>>();
            try
            {
                logger.LogDebug("Application version {Version}, build '{Build}'.", Version, GlobalSettings.Build);
                if (e != null && e.Args.Length > 0)
                {
                    logger.LogDebug("Command line switch: {Switch}, argument count: {Count}.", e.Args[0], e.Args.Length);
                    // ToUpperInvariant makes the switches case-insensitive, so "-install" and
                    // "-INSTALL" both match.
                    switch (e.Args[0].ToUpperInvariant())
                    {
                        case INSTALL:
                            logger.LogInformation("[OnStartup] Add autorun to registry.");
                            // Opens the key if it exists or creates it, so running -INSTALL twice
                            // only overwrites the same values.
                            using (var key = Registry.ClassesRoot.OpenSubKey($"{GlobalSettings.DeeplinkProtocolName}\\", RegistryKeyPermissionCheck.ReadWriteSubTree) ??
                                Registry.ClassesRoot.CreateSubKey($"{GlobalSettings.DeeplinkProtocolName}\\", RegistryKeyPermissionCheck.ReadWriteSubTree))
                            {
                                if (key != null)
                                {
                                    // An empty "URL Protocol" value marks the key as a URL scheme
                                    // handler for Windows.
                                    key.SetValue("URL Protocol", string.Empty);
                                    using (var iconKey = key.OpenSubKey("DefaultIcon\\", RegistryKeyPermissionCheck.ReadWriteSubTree) ??
                                        key.CreateSubKey("DefaultIcon\\", RegistryKeyPermissionCheck.ReadWriteSubTree))
                                    {
                                        iconKey?.SetValue(string.Empty, System.Windows.Forms.Application.ExecutablePath);
                                    }

                                    using (var commandKey = key.OpenSubKey("Shell\\Open\\Command\\", RegistryKeyPermissionCheck.ReadWriteSubTree) ??
                                        key.CreateSubKey("Shell\\Open\\Command\\", RegistryKeyPermissionCheck.ReadWriteSubTree))
                                    {
                                        // The command line Windows runs for a link: the quoted
                                        // executable, then "--", then the quoted URL in place of
                                        // %1, which leads to the DEEPLINK case.
                                        commandKey?.SetValue(string.Empty, $"\"{System.Windows.Forms.Application.ExecutablePath}\" -- \"%1\"");
                                    }
                                }
                            }
                            logger.LogInformation("[OnStartup] Shutdown.");
                            Dispatcher.Invoke(Shutdown);
                            return;
                        case UNINSTALL:
                            logger.LogInformation("[OnStartup] Clear registry.");
                            using (var key = Registry.ClassesRoot.OpenSubKey($"{GlobalSettings.DeeplinkProtocolName}\\", RegistryKeyPermissionCheck.ReadWriteSubTree))
                            {
                                if (key != null)
                                {
                                    // Deletes the whole protocol key with its DefaultIcon and
                                    // command subkeys; nothing is deleted when the key is absent.
                                    Registry.ClassesRoot.DeleteSubKeyTree($"{GlobalSettings.DeeplinkProtocolName}\\");
                                }

                                logger.LogInformation("[OnStartup] Shutdown.");
                                Dispatcher.Invoke(Shutdown);
                                return;
                            }
                        case INIT:
                            logger.LogInformation("[OnStartup] Resetting settings.");
                            ResetSettings();

                            logger.LogInformation("[OnStartup] Run applications.");
                            // Unlike the other cases this one breaks rather than returns, so after
                            // Run the code continues into the normal startup below.
                            Run(e, logger);
                            break;
                        case DEEPLINK:
                            logger.LogInformation("[OnStartup] Run applications.");
                            Run(e, logger);
                            return;
                        default:
                            logger.LogInformation("[OnStartup] Shutdown.");
                            // Any unrecognised first argument ends the process without opening a
                            // window.
                            Dispatcher.Invoke(Shutdown);
                            return;
                    }
                }

                if (!Directory.Exists(GlobalSettings.ProgramDataDirectoryPath))
                {
                    Directory.CreateDirectory(GlobalSettings.ProgramDataDirectoryPath);
                }

                Environment.CurrentDirectory = Path.GetDirectoryName(Environment.ProcessPath)!;
                // Reached with no arguments, or after -INIT.
                ApplicationRunner.RunSingleInstance(InstanceID);
                base.OnStartup(e);
                mainWindow = new MainWindow();
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "client.startup");
                // Rethrown after logging, so a startup failure still ends the application.
                throw;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            try
            {
                mainWindow?.Dispose();
            }
            catch { }
        }

        private static void ResetSettings()
        {
            var settings = Client.Core.Model.Settings.Load();
            // Only the protocol is reset; the other loaded settings are saved back as they were.
            settings.Protocol = SDK.Core.IPC.Protocol.IKev2;
            settings.Save();
        }

        private void Run(StartupEventArgs e, ILogger logger)
        {
            using (var mutex = new Mutex(false, InstanceID))
            {
                // A zero timeout returns true only when no one else holds the named mutex. In that
                // case the mutex is released at once and the executable is started with no
                // arguments, then this process sleeps DelayAfterStart milliseconds so the new
                // instance can begin listening.
                if (mutex.WaitOne(TimeSpan.Zero, false))
                {
                    mutex.ReleaseMutex();
                    Process.Start(System.Windows.Forms.Application.ExecutablePath);
                    System.Threading.Thread.Sleep(DelayAfterStart);
                }
            }

            // Only "--" plus one URL carries credentials; other argument counts skip the pipe
            // step.
            if (e.Args.Length == 2)
            {
                using var pipeClient = new PipeClient(Client.Core.Model.Settings.ProtocolHandlerPipeName, logger);
                var realArg = e.Args[1];
                // Drops the first nine characters, then any leading slashes. For a 20-character
                // argument the last 11 characters are kept, minus leading '/'. An argument shorter
                // than nine characters throws here, outside the retry loop.
                var credentials = realArg.Substring(9, realArg.Length - 9).TrimStart('/');
                var sw = Stopwatch.StartNew();
                bool isSuccess = false;
                // Each failed connect or write is logged and retried straight away, with no pause,
                // until ConnectionTimeout has elapsed.
                while (sw.ElapsedMilliseconds < ConnectionTimeout)
                {
                    try
                    {
                        pipeClient.Connect();
                        // Write is asynchronous and is waited on here, so success means the
                        // request was written before the loop exits.
                        pipeClient.Write(new RootRequest
                        {
                            Login = new LoginRequest
                            {
                                Complete = new CompleteRequest
                                {
                                    Credentials = credentials
                                }
                            }
                        }).GetAwaiter().GetResult();
                        isSuccess = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.LogDebug(ex, "Pipe server is not started yet.");
                    }
                }
                sw.Stop();
                if (!isSuccess)
                {
                    // A timeout is only logged; the process still goes on to shut down.
                    logger.LogWarning($"Cannot connect to the pipe server in {sw.Elapsed}");
                }
            }

            // After the relay this process shuts itself down, leaving any separately started
            // instance running.
            ApplicationRunner.RunSingleInstance(InstanceID);
            Dispatcher.Invoke(Shutdown);

        }

    }
}
