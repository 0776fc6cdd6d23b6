// Replacement of the maker's lw.log.microsoft: Microsoft.Extensions.Logging through lw.log.
#nullable enable

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using MsLogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace lw.log.microsoft
{
    /// <summary>
    /// Between lw.log levels and Microsoft.Extensions.Logging levels, which have the same order.
    /// </summary>
    public static class LogLevels
    {
        public static MsLogLevel? ToMs(LogLevel? level) => level == null ? null : (MsLogLevel)level.Value;

        /// <summary>
        /// Null for no level or a name that is not a Microsoft.Extensions.Logging level.
        /// </summary>
        public static LogLevel? FromMs(string? msLogLevel) => Enum.TryParse<MsLogLevel>(msLogLevel, true, out var level) ? (LogLevel)level : null;
    }

    public static class LoggingBuilderExtensions
    {
        public static ILoggingBuilder AddLog(this ILoggingBuilder builder)
        {
            builder.Services.AddSingleton<ILoggerProvider, LogProvider>();
            return builder;
        }
    }

    internal sealed class LogProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new Logger(categoryName);

        public void Dispose()
        {
        }

        private sealed class Logger : ILogger
        {
            private readonly string category;

            public Logger(string category) => this.category = category;

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(MsLogLevel logLevel) => logLevel != MsLogLevel.None;

            public void Log<TState>(MsLogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                var message = $"{category}: {formatter(state, exception)}{(exception == null ? "" : " " + exception)}";
                switch (logLevel)
                {
                    case MsLogLevel.Trace:
                    case MsLogLevel.Debug:
                        lw.log.Log.Debug(message);
                        break;
                    case MsLogLevel.Information:
                        lw.log.Log.Info(message);
                        break;
                    case MsLogLevel.Warning:
                        lw.log.Log.Warn(message);
                        break;
                    case MsLogLevel.Error:
                    case MsLogLevel.Critical:
                        lw.log.Log.Error(message);
                        break;
                }
            }
        }
    }
}
