using Microsoft.Extensions.Logging;

namespace SDK.Service.Model.CrashReport;

/// <summary>
/// Turns every Error and Critical entry of the service's log into a crash report for the client;
/// the entry's message is the error code (see ErrorCodes).
/// </summary>
internal sealed class CrashReportLoggerProvider : ILoggerProvider, ILogger
{
    private readonly TunnelNotificationProxy tunnelNotificationProxy;

    public CrashReportLoggerProvider(TunnelNotificationProxy tunnelNotificationProxy)
    {
        this.tunnelNotificationProxy = tunnelNotificationProxy;
    }

    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel is LogLevel.Error or LogLevel.Critical;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        var errorCode = formatter(state, exception);
        tunnelNotificationProxy.ReportCrash(logLevel, string.IsNullOrEmpty(errorCode) ? ErrorCodes.Unknown : errorCode, exception ?? new Exception(errorCode));
    }

    public void Dispose()
    {
    }
}
