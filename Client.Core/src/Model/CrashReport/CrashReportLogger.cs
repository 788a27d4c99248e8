/*
 * Logger that fills in the crash report held by the shared CrashReportProvider and sends it for
 * each Error or Critical entry, dropping every other level. Dispose detaches the provider, after
 * which logging does nothing.
 */
namespace Client.Core.Model.CrashReport
{
    using System;
    using JetBrains.Annotations;
    using Microsoft.Extensions.Logging;

    /// <summary>A logger that reports crashes</summary>
    internal sealed class CrashReportLogger : ILogger, IDisposable
    {
        private CrashReportProvider crashReportProvider;

        public CrashReportLogger(CrashReportProvider crashReportProvider)
        {
            this.crashReportProvider = crashReportProvider;
        }

        /// <inheritdoc cref="ILogger.BeginScope{TState}(TState)" />
        [NotNull]
        public IDisposable BeginScope<TState>(TState state) => new EmptyScope();

        /// <inheritdoc cref="IDisposable" />
        public void Dispose()
        {
            this.crashReportProvider = null;
        }

        /// <inheritdoc cref="ILogger.IsEnabled(LogLevel)" />
        public bool IsEnabled(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Critical => true,
            LogLevel.Error => true,
            _ => false
        };

        /// <inheritdoc cref="ILogger.Log{TState}(LogLevel,EventId,TState,Exception,Func{TState,Exception,string})" />
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Levels below Error, and any call after Dispose, return before the report is touched.
            if (!this.IsEnabled(logLevel) || this.crashReportProvider == null)
            {
                return;
            }

            // For an ordinary exception the report restarts from the state text: state "Timeout"
            // gives ErrorCode "Timeout" and Message "Timeout:". For a CrashReportException, the
            // code and message already in the report are kept and the new text is appended.
            if (exception is not CrashReportException)
            {
                this.crashReportProvider.ReportData.ErrorCode = state?.ToString() ?? "client.unknown";
                this.crashReportProvider.ReportData.Message = this.crashReportProvider.ReportData.ErrorCode + ":";
            }

            // Earlier report fields are overwritten, so only this entry's stack trace and level
            // remain; a null exception leaves StackTrace null.
            this.crashReportProvider.ReportData.Message += formatter.Invoke(state, exception);
            this.crashReportProvider.ReportData.StackTrace = exception?.StackTrace;
            this.crashReportProvider.ReportData.Level = logLevel.ToString();

            this.crashReportProvider.Send();
        }

        private sealed class EmptyScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
