/*
 * Runs capability detection once at startup when enabled, then again on every interval tick,
 * publishing each successful snapshot to the shared LatestNodeCapabilities holder. A failed
 * detection is logged and leaves the previously published snapshot in place. Options are checked
 * in the constructor, so a bad configuration fails when the service is built rather than inside
 * the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

public sealed partial class AgentCapabilityDetectionHostedService : BackgroundService
{
    private readonly IAgentCapabilityDetector _detector;
    private readonly LatestNodeCapabilities _latest;
    private readonly CapabilityDetectionOptions _options;
    private readonly ILogger<AgentCapabilityDetectionHostedService> _logger;

    public AgentCapabilityDetectionHostedService(
        IAgentCapabilityDetector detector,
        LatestNodeCapabilities latest,
        IOptions<CapabilityDetectionOptions> options,
        ILogger<AgentCapabilityDetectionHostedService> logger)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _latest = latest ?? throw new ArgumentNullException(nameof(latest));
        _options = Validated(options);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
            return;

        // The first detection runs before the timer exists, so a snapshot is published without
        // waiting a full interval.
        await DetectOnceAsync(stoppingToken).ConfigureAwait(false);

        using var timer = new PeriodicTimer(_options.Interval);
        try
        {
            // When stoppingToken fires, WaitForNextTickAsync throws OperationCanceledException,
            // which the catch below absorbs so the loop ends quietly.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                await DetectOnceAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Normal host shutdown.
        }
    }

    private async Task DetectOnceAsync(CancellationToken stoppingToken)
    {
        try
        {
            var snapshot = await _detector.DetectAsync(stoppingToken).ConfigureAwait(false);
            _latest.Publish(snapshot);
            var agentKeys = string.Join(", ", snapshot.AgentKeys);
            LogDetected(_logger, agentKeys);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Only cancellation caused by shutdown is rethrown, ending ExecuteAsync; a
            // cancellation from any other source falls through to the general handler and is
            // logged as a failure.
            throw;
        }
        catch (Exception ex)
        {
            LogDetectionFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Throws for a null IOptions, substitutes default options when Value is null, and runs
    /// Validate so invalid settings throw during construction.
    /// </summary>
    private static CapabilityDetectionOptions Validated(IOptions<CapabilityDetectionOptions> options)
    {
        var value = (options ?? throw new ArgumentNullException(nameof(options))).Value
            ?? new CapabilityDetectionOptions();
        value.Validate();
        return value;
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "This machine can run: {AgentKeys}.")]
    private static partial void LogDetected(ILogger logger, string agentKeys);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Capability detection failed; keeping the previous snapshot until the next cycle.")]
    private static partial void LogDetectionFailed(ILogger logger, Exception exception);
}
