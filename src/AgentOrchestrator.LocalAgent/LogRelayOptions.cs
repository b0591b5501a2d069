using Microsoft.Extensions.Logging;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Settings for relaying this machine's own log output to the Control Plane.
/// Relay is a deliberate infrastructure stream, not
/// health telemetry: the host tees its log records into a bounded in-memory buffer which
/// a background loop drains into batches for <c>POST /api/nodes/{nodeId:guid}/logs</c>.
/// Logs never ride the utilization report or the command results.
/// </summary>
/// <remarks>
/// Bound from the <c>LogRelay</c> configuration section (and therefore
/// <c>LogRelay__*</c> environment variables). The default minimum level is Information:
/// Debug/Trace output never leaves the machine, so toggling the server-side display
/// level can reveal at most what was relayed.
/// </remarks>
public sealed class LogRelayOptions
{
    /// <summary>The configuration section name: <c>LogRelay</c>.</summary>
    public const string SectionName = "LogRelay";

    /// <summary>Master switch for the relay loop and its log records.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The least-verbose level relayed. Compared by enum order: for example,
    /// <c>Information</c> passes Information, Warning, Error and Critical.
    /// </summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// Maximum records buffered on this machine. At the cap the oldest record is evicted
    /// for the newest (hot incidents stay visible) and counted; the count rides the next
    /// batch. The buffer is in-memory only: a hard process kill loses records not yet
    /// flushed, counted by neither machine nor server.
    /// </summary>
    public int Capacity { get; set; } = 500;

    /// <summary>
    /// How often buffered records are posted. Flushes are best-effort: a failed POST is not
    /// retried, and its records are counted as dropped in the next batch.
    /// </summary>
    public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Validates a bound (or defaulted) options instance: positive buffer capacity and
    /// flush interval, and a minimum level no more verbose than Information.
    /// </summary>
    public void Validate()
    {
        // Checks run in order and the first failing one throws, so only one problem is reported at
        // a time.
        if (Capacity <= 0)
        {
            throw new InvalidOperationException($"LogRelay:Capacity must be positive (was {Capacity}).");
        }

        if (FlushInterval <= TimeSpan.Zero)
        {
            throw new InvalidOperationException($"LogRelay:FlushInterval must be positive (was {FlushInterval}).");
        }

        // Debug and Trace sort below Information in LogLevel, so this refuses any more verbose
        // minimum.
        if (MinimumLevel < LogLevel.Information)
        {
            throw new InvalidOperationException(
                $"LogRelay:MinimumLevel must be Information or less verbose (was {MinimumLevel}) -- " +
                "Debug/Trace output never leaves the machine.");
        }
    }
}
