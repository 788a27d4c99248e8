/*
 * Holds the application's dependency injection host and a registry of control types looked up by
 * string key. The static constructor first works out the version and the log paths, then builds
 * the host, then widens access on the log folders and file. The order matters: building the host
 * reads AppVersion, LogFilePath and ArchiveDir. CreateHostBuilder gives one CrashReportProvider to
 * the services and to logging. That provider collects the latest HTTP exchange and crash details.
 * RegisterSingleton replaces Host with a newly built host, so services should be resolved from
 * Host again after it is called.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Client.Core.Model;
using Client.Core.Model.CrashReport;
using Client.Core.Model.SettingsPatcher;
using SDK.Backend;
using SDK.Backend.Model;
using SDK.Client;
using SDK.Core;
using SDK.Core.Extensions;
using SDK.Core.IPC.Providers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using NLog.Extensions.Logging;
using NLog.Layouts;
using NLog.Config;
using NLog.Targets;
using IHost = Microsoft.Extensions.Hosting.IHost;
using Client.Core.ViewModel.StateMachine;
using System;
using System.Linq;

namespace Client.Core.ViewModel.Helpers
{
    public static class HostHelper
    {
        /// <summary>
        /// Maps a key to a control type. Registering an existing key again replaces its type.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> ControlDictionary = new();
        public static string AppVersion { get; }
        public static IHost Host { get; private set; }
        internal static string LogFilePath { get; }
        internal static string ServiceLogFilePath { get; }

        private static string ArchiveDir { get; }
        /// <summary>
        /// Collects one registration per RegisterSingleton call, so every rebuilt host gets all
        /// singletons added so far.
        /// </summary>
        private static Action<IServiceCollection>? singletons;

        static HostHelper()
        {
            AppVersion = Application.Current.GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
            LogFilePath = Path.GetFullPath(Path.Combine(GlobalSettings.ProgramDataDirectoryPath, "Logs", GlobalSettings.AppName + ".log"));
            ServiceLogFilePath = Path.GetFullPath(Path.Combine(GlobalSettings.ProgramDataDirectoryPath, "Logs", GlobalSettings.AppName + ".Service.log"));
            ArchiveDir = Path.GetFullPath(Path.Combine(GlobalSettings.ProgramDataDirectoryPath, "Logs", "Archive"));
            // Build runs the logging setup, which creates the Logs and Archive folders. The
            // permission calls below rely on those folders existing.
            Host = CreateHostBuilder().Build();
            var logger = Host.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(HostHelper));

            //file settings
            new DirectoryInfo(Path.GetDirectoryName(LogFilePath)!).GrantPermissionsForAllUsers();
            new DirectoryInfo(ArchiveDir).GrantPermissionsForAllUsers();
            new FileInfo(LogFilePath).GrantPermissionsForAllUsers();

            logger.LogInformation("Reset log files and folders permittion to inherited");
        }

        /// <summary>
        /// Builds a new host with the added singleton; services already taken from the old Host
        /// stay with it. A host builder builds only once, so each call starts a new builder with
        /// every singleton registered so far.
        /// </summary>
        public static void RegisterSingleton<T>(T instance) where T : class
        {
            singletons += services => services.AddSingleton(instance);
            Host = CreateHostBuilder().ConfigureServices(singletons).Build();
        }

        public static void RegisterControl<T>(string key) where T : Control
        {
            // The update delegate ignores the old value, so the last registration for a key wins.
            _ = ControlDictionary.AddOrUpdate(key, typeof(T), (_, _) => typeof(T));
        }

        public static Control? GetControl(string key)
        {
            if (ControlDictionary.TryGetValue(key, out var type))
            {
                // Creates a new instance on every call, using the type's parameterless
                // constructor. An unknown key gives null.
                return Activator.CreateInstance(type) as Control;
            }
            return null;
        }

        public static T? GetControl<T>(string key) where T : Control
        {
            // Returns null when the key is unknown or the created control is not a T.
            return GetControl(key) as T;
        }

        private static IHostBuilder CreateHostBuilder()
        {
            // Created once per builder. The logging provider uses this instance directly, and
            // service factories get the same instance from the container.
            var crashReportProvider = new CrashReportProvider();
            return Microsoft.Extensions.Hosting.Host
                .CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    _ = services
                        .AddSingleton(crashReportProvider)
                        .AddSingleton<IVpnClient>(s =>
                        {
                            // This is the provider registered above, so crash data and logged data
                            // go into one report.
                            var crashReportProvider = s.GetRequiredService<CrashReportProvider>();
                            var vpnClient = new TcpVpnClient(s.GetRequiredService<ILogger<TcpVpnClient>>());
                            // Keeps the last exception message and stack for a crash report.
                            // The service asks for the report, so it is sent at once.
                            vpnClient.CrashReportRequested += (sender, e) =>
                            {
                                crashReportProvider.ReportData.ErrorCode = e.ErrorCode;
                                crashReportProvider.ReportData.Level = e.Level.ToString();
                                crashReportProvider.ReportData.Message = e.Exception?.Message;
                                crashReportProvider.ReportData.StackTrace = e.Exception?.StackTrace;
                                crashReportProvider.Send();
                            };
                            return vpnClient;
                        })
                        .AddSingleton(_ => Settings.Load())
                        .AddSingleton<Patcher>()
                        .AddSingleton<IClientService>(s =>
                        {
                            var crashReportProvider = s.GetRequiredService<CrashReportProvider>();
                            // The client service is set up with the application version before the
                            // request and response hooks are attached.
                            var clientService = new ClientService(GlobalSettings.BackendAddress)
                                .Initialize(AppVersion);
                            // Every request overwrites Uri and Request, so a report carries only
                            // the most recent HTTP exchange.
                            clientService.OnRequest += (sender, e) =>
                            {
                                crashReportProvider.ReportData.Uri = e.Address.ToString();
                                crashReportProvider.ReportData.Request = e.Body;
                            };
                            clientService.OnResponse += (sender, e) =>
                            {
                                crashReportProvider.ReportData.HttpStatus = (int)e.StatusCode;
                                crashReportProvider.ReportData.Response = e.Body;
                            };
                            return clientService;
                        })
                        .AddSingleton<TokenStorage>()
                        .AddSingleton<ErrorViewModel>()
                        .AddSingleton<PagesViewModel>()
                        .AddSingleton<FeedbackViewModel>()
                        .AddSingleton<SettingsViewModel>()
                        .AddSingleton<MainViewModel>()
                        .AddTransient<ControllerMethodsProvider>()
                        .AddTransient<MethodProvider>()
                        .AddSingleton<VpnMachine>();
                })
                .ConfigureLogging((context, logger) =>
                {
                    // Errors inside NLog itself are swallowed rather than thrown into the
                    // application.
                    LogManager.ThrowExceptions = false;
                    // ClearProviders drops the default providers added by CreateDefaultBuilder, so
                    // log output goes only to NLog and the crash report provider.
                    _ = logger.ClearProviders()
                        .AddNLog(GetNlogConfig())
                        .AddProvider(new CrashReportLoggerProvider(crashReportProvider));
                });
        }

        private static LoggingConfiguration GetNlogConfig()
        {
            var level = NLog.LogLevel.Debug;
            var logFileName = Path.GetFileName(LogFilePath);
            // An existing NLog configuration is reused. If it already has a target named after the
            // log file, it is returned unchanged, so rebuilding the host does not add duplicate
            // targets or rules.
            var config = LogManager.Configuration ?? CreateNlogConfig();
            if (config.ConfiguredNamedTargets.Where(allTarget => allTarget.Name == logFileName).Any())
            {
                return config;
            }

            //folder settings
            var logDir = Path.GetDirectoryName(LogFilePath);
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir!);
            }

            if (!Directory.Exists(ArchiveDir))
            {
                Directory.CreateDirectory(ArchiveDir);
            }

            //create archive target
            var target = new FileTarget()
            {
                Name = logFileName,
                FileName = LogFilePath,
                Layout = @"${longdate} | ${level:uppercase=true} | ${logger} | ${message} ${exception:format=message,stacktrace:separator=*}",
                ArchiveFileName = Path.Combine(logDir!, ArchiveDir, Path.GetFileNameWithoutExtension(logFileName) + "_{####}.log"),
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                MaxArchiveFiles = 7,
                ConcurrentWrites = true,
            };

            //create and attach rule
            config.AddTarget(target.Name, target);
            // Sends every logger at Debug level and above to the file target.
            config.LoggingRules.Add(new LoggingRule("*", level, target));
            return config;
        }

        private static LoggingConfiguration CreateNlogConfig()
        {
            var config = new LoggingConfiguration();
            // Makes NLog items (targets, layouts and similar) defined in the executing assembly
            // usable by name in this configuration.
            ConfigurationItemFactory.Default.RegisterItemsFromAssembly(System.Reflection.Assembly.GetExecutingAssembly());
            return config;
        }
    }
}
