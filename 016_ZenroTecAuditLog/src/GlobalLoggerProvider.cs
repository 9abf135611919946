using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace ZenroTec.AuditLog;

/// <summary>Bridges <see cref="ILogger"/> output into <see cref="GlobalLogger"/>.</summary>
public sealed class GlobalLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new GlobalLoggerAdapter(categoryName);

    public void Dispose()
    {
    }

    private sealed class GlobalLoggerAdapter(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && GlobalLogger.IsLevelEnabled(Map(logLevel));

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var message = formatter(state, exception);
            if (exception != null)
                message += Environment.NewLine + exception;
            GlobalLogger.Instance.LogAsync(message, Map(logLevel), category).GetAwaiter().GetResult();
        }

        private static ZenroTecAuditLogLevel Map(LogLevel level) => level switch
        {
            LogLevel.Trace or LogLevel.Debug => ZenroTecAuditLogLevel.Debug,
            LogLevel.Information => ZenroTecAuditLogLevel.Info,
            LogLevel.Warning => ZenroTecAuditLogLevel.Warning,
            _ => ZenroTecAuditLogLevel.Error
        };
    }
}

public static class GlobalLoggerLoggingBuilderExtensions
{
    public static ILoggingBuilder AddGlobalLoggerProvider(this ILoggingBuilder builder)
    {
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, GlobalLoggerProvider>());
        return builder;
    }
}
