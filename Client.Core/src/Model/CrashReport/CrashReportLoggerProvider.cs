/*
 * Logger provider that hands out one shared CrashReportLogger for every category, so disposing the
 * provider disposes that logger and stops crash reporting for all loggers it returned.
 */
namespace Client.Core.Model.CrashReport
{
    using System;
    using JetBrains.Annotations;
    using Microsoft.Extensions.Logging;

    internal sealed class CrashReportLoggerProvider : ILoggerProvider
    {
        private readonly CrashReportLogger logger;

        public CrashReportLoggerProvider(CrashReportProvider provider)
        {
            this.logger = new CrashReportLogger(provider);
        }

        /// <inheritdoc cref="ILoggerProvider.CreateLogger(string)" />
        public ILogger CreateLogger(string categoryName) => this.logger;

        /// <inheritdoc cref="IDisposable" />
        public void Dispose()
        {
            this.logger.Dispose();
        }
    }
}
