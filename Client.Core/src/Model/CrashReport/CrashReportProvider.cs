namespace Client.Core.Model.CrashReport
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Client.Core.ViewModel.Helpers;
    using Microsoft.Extensions.DependencyInjection;
    using SDK.Backend;
    using SDK.Backend.Parameters;
    using SDK.Core;

    /// <summary>
    /// Holds the data of the next crash report and sends it to the backend. It is made before the
    /// host exists (HostHelper), so the backend service and the token storage are resolved from
    /// the host only when a report is sent.
    /// </summary>
    public sealed class CrashReportProvider
    {
        /// <summary>
        /// 1 while a report is being sent. An error logged by the send itself comes back through
        /// CrashReportLogger into Send, and is dropped instead of sending again.
        /// </summary>
        private int sending;

        internal ReportData ReportData { get; } = new();

        /// <summary>
        /// Sends a copy of the current report data, with project and version filled, through
        /// IClientService.CrashReport. The caller is a logger, so the post runs on the thread
        /// pool and failures are swallowed.
        /// </summary>
        internal void Send()
        {
            if (Interlocked.Exchange(ref sending, 1) == 1)
            {
                return;
            }

            try
            {
                ReportData data = ReportData with
                {
                    Project = GlobalSettings.ProjectId,
                    Version = HostHelper.AppVersion,
                };

                _ = Task.Run(async () =>
                {
                    try
                    {
                        var services = HostHelper.Host.Services;
                        var client = services.GetRequiredService<IClientService>();
                        var tokenStorage = services.GetRequiredService<TokenStorage>();
                        var parameters = new CrashReportParameters(tokenStorage.IsValidAccessToken ? tokenStorage.AccessToken : null)
                        {
                            Project = data.Project,
                            Environment = data.Environment,
                            PlatformType = data.PlatformType,
                            Version = data.Version,
                            Account = data.Account ?? tokenStorage.Email,
                            Country = data.Country,
                            Level = data.Level,
                            Message = data.Message,
                            Tunnel = data.Tunnel,
                            Location = data.Location,
                            Node = data.Node,
                            Uri = data.Uri,
                            HttpStatus = data.HttpStatus,
                            Request = data.Request,
                            Response = data.Response,
                            StackTrace = data.StackTrace,
                            LogClient = data.LogClient,
                            LogService = data.LogService,
                            LogTunnel = data.LogTunnel,
                        };

                        await client.CrashReportAsync(parameters).ConfigureAwait(false);
                    }
                    catch
                    {
                        // A report that cannot be sent is dropped; logging it would report again.
                    }
                    finally
                    {
                        Interlocked.Exchange(ref sending, 0);
                    }
                });
            }
            catch
            {
                Interlocked.Exchange(ref sending, 0);
            }
        }
    }
}
