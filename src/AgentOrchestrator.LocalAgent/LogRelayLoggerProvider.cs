using AgentOrchestrator.Contracts.LocalAgents;
using AgentOrchestrator.Domain.Common;
using Microsoft.Extensions.Logging;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Tees the host's own log output into the local <see cref="LogRelayBuffer"/> for relay to
/// the Control Plane. Independent of the console/EventLog
/// providers: it exists to make per-machine logs visible in the hosted dashboard, not to
/// replace local logging. Enqueue-only on the hot path -- the relay's POST runs elsewhere.
/// </summary>
public sealed class LogRelayLoggerProvider(LogRelayBuffer buffer, LogRelayOptions options) : ILoggerProvider
{
    // The relay's own transport must never feed the relay (a failing POST would otherwise
    // enqueue a warning about itself): the HTTP client stack and the relay loop itself.
    private static readonly string[] ExcludedCategoryPrefixes =
    [
        "System.Net.Http",
        "Microsoft.Extensions.Http",
        typeof(LogRelayHostedService).FullName!,
    ];

    public ILogger CreateLogger(string categoryName) => new RelayLogger(categoryName, buffer, options);

    public void Dispose()
    {
    }

    private sealed class RelayLogger(string categoryName, LogRelayBuffer buffer, LogRelayOptions options) : ILogger
    {
        /// <summary>
        /// Computed once per category; excluded categories are never enqueued, whatever the level.
        /// </summary>
        private readonly bool _excluded = ExcludedCategoryPrefixes.Any(
            prefix => categoryName.StartsWith(prefix, StringComparison.Ordinal));

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) =>
            options.Enabled
            && !_excluded
            && logLevel != LogLevel.None
            && logLevel >= options.MinimumLevel;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // An empty message with no exception carries nothing to relay.
            var message = formatter(state, exception);
            if (string.IsNullOrEmpty(message) && exception is null)
            {
                return;
            }

            // Only the exception's type name and message are kept, not the stack trace.
            var composed = exception is null ? message : $"{message} {exception.GetType().Name}: {exception.Message}";
            if (composed.Length > RelayLogEntriesLimits.MaxMessageLength)
            {
                // Example: a 5000-character message keeps its first 4000 characters plus the
                // marker, without splitting a surrogate pair.
                composed = SurrogateSafeText.Truncate(composed, RelayLogEntriesLimits.MaxMessageLength) + " …[truncated]";
            }

            buffer.Enqueue(new RelayedLogEntry(DateTimeOffset.UtcNow, logLevel.ToString(), composed));
        }
    }
}
