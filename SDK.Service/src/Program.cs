using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using NLog.Targets;
using SDK.Backend;
using SDK.Core;
using SDK.Core.IPC.Providers;
using SDK.Service.Configuration;
using SDK.Service.IPC.Controllers;
using SDK.Service.IPC.Providers;
using SDK.Service.IPC.TCP;
using SDK.Service.Model;
using SDK.Service.Model.CrashReport;
using SDK.Service.Tunnel;
using SDK.Service.Tunnel.CyreTro;
using SDK.Service.Tunnel.CyreTro.Interop;
using SDK.Service.Tunnel.WireGuard;

namespace SDK.Service;

/// <summary>
/// Runs the VPN service: as a Windows service there, as a console program elsewhere.
/// </summary>
public static class Program
{
    public static Task Main(string[] args)
    {
        return CreateHost(args).RunAsync();
    }

    public static IHost CreateHost(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = GlobalSettings.AppName + ".Service")
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.SetMinimumLevel(LogLevel.Debug);
                logging.AddNLog(GetNlogConfig());
                logging.Services.AddSingleton<ILoggerProvider, CrashReportLoggerProvider>();
            })
            .ConfigureServices(services =>
            {
                services.AddSingleton<ClientConfiguration>();
                services.AddSingleton<TunnelNotificationProxy>();
                services.AddSingleton(sp => new TokenStorage(GlobalSettings.BackendAddress, sp.GetRequiredService<ILogger<TokenStorage>>()));
                services.AddSingleton<CyreTroService>();
                services.AddSingleton<TunnelProvider>();
                services.AddTransient<WireguardTunnel>();
                services.AddTransient<CyreTroTunnel>();
                services.AddTransient<TunnelServiceProvider>();
                services.AddTransient(sp => new TunnelService(sp.GetRequiredService<ClientConfiguration>().AppVersion));
                services.AddTransient<WireGuardConfigTemplater>();
                services.AddSingleton<ControllerProvider>();
                services.AddTransient<ControllerMethodsProvider>();
                services.AddTransient<MethodProvider>();
                services.AddTransient<ConfigurationController>();
                services.AddTransient<VpnController>();
                services.AddSingleton<TcpServer>();
                services.AddSingleton<CallbackTcpServer>();
                services.AddSingleton<PipeProvider>();
                services.AddHostedService<ServiceHost>();
            })
            .Build();
    }

    /// <summary>
    /// The log file the desktop app's error report takes, and the console.
    /// </summary>
    private static NLog.Config.LoggingConfiguration GetNlogConfig()
    {
        var config = new NLog.Config.LoggingConfiguration();
        var file = new FileTarget("file")
        {
            FileName = Path.Combine(GlobalSettings.ProgramDataDirectoryPath, "Logs", GlobalSettings.AppName + ".Service.log"),
            Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}"
        };
        config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, file);
        config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new ConsoleTarget("console"));
        NLog.LogManager.Configuration = config;
        return config;
    }

    /// <summary>
    /// Registers the controllers, starts the command and callback servers and the tunnel
    /// provider; stops them with the host.
    /// </summary>
    private sealed class ServiceHost : IHostedService
    {
        private readonly ControllerProvider controllerProvider;
        private readonly PipeProvider pipeProvider;
        private readonly TokenStorage tokenStorage;
        private readonly IServiceProvider services;
        private TunnelProvider? tunnelProvider;

        public ServiceHost(ControllerProvider controllerProvider, PipeProvider pipeProvider, TokenStorage tokenStorage, IServiceProvider services)
        {
            this.controllerProvider = controllerProvider;
            this.pipeProvider = pipeProvider;
            this.tokenStorage = tokenStorage;
            this.services = services;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            controllerProvider.Register<ConfigurationController>().Register<VpnController>();
            pipeProvider.RegisterTokenStorage(tokenStorage);
            pipeProvider.Start();
            tunnelProvider = services.GetRequiredService<TunnelProvider>();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            tunnelProvider?.StopTunnel();
            pipeProvider.Stop();
            pipeProvider.Dispose();
            tunnelProvider?.Dispose();
            return Task.CompletedTask;
        }
    }
}
