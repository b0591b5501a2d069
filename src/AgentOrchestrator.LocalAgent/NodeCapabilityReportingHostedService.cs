using System.Net.Http.Json;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.LocalAgents;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.ExecutionPlane.Agents.Capabilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Once every <see cref="CapabilityReportingOptions.Interval"/> this machine reports what it has — the registered
/// agents and their authentication kinds — to the Control Plane.
///
/// The loop reports as soon as a first snapshot exists and only then settles into the configured cadence.
/// </summary>
public sealed partial class NodeCapabilityReportingHostedService : BackgroundService
{
    /// <summary>How often the latest observation is checked while waiting for this machine's first one.</summary>
    internal static readonly TimeSpan FirstSnapshotPollDelay = TimeSpan.FromSeconds(1);

    private readonly IHttpClientFactory _clients;
    private readonly LatestNodeCapabilities _latest;
    private readonly LocalAgentOptions _agentOptions;
    private readonly CapabilityReportingOptions _options;
    private readonly string[] _activeComplianceOverrides;
    private readonly ILogger<NodeCapabilityReportingHostedService> _logger;

    public NodeCapabilityReportingHostedService(
        IHttpClientFactory clients,
        LatestNodeCapabilities latest,
        IOptions<LocalAgentOptions> agentOptions,
        IOptions<CapabilityReportingOptions> reportingOptions,
        IOptions<ProviderComplianceOptions> complianceOptions,
        ILogger<NodeCapabilityReportingHostedService> logger)
    {
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        _latest = latest ?? throw new ArgumentNullException(nameof(latest));
        _agentOptions = (agentOptions ?? throw new ArgumentNullException(nameof(agentOptions))).Value;
        // Validating here makes a non-positive Interval fail when the service is constructed, not
        // later inside the loop.
        _options = Validated(reportingOptions);
        _activeComplianceOverrides = (complianceOptions ?? throw new ArgumentNullException(nameof(complianceOptions))).Value
            .ActiveOverrideSlugs()
            .ToArray();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When reporting is disabled or no node identity is configured, the loop ends at once. The
        // host keeps running without a heartbeat.
        if (!_options.Enabled || !_agentOptions.TryGetNodeIdentity(out var nodeId, out var nodeName))
            return;

        // A machine declaring a session owner says so once at startup.
        if (!string.IsNullOrWhiteSpace(_agentOptions.SessionOwnerEmail))
            LogSessionRestricted(_logger);

        try
        {
            // Report first, delay after: wait only for the first observation to exist, then report immediately.
            while (_latest.Current is null)
                await Task.Delay(FirstSnapshotPollDelay, stoppingToken);

            // The timer is created only after the first snapshot exists, so the first report is
            // not held back a full Interval. With the 60 s default, the first report goes out
            // within about a second of the first observation and then every 60 s.
            using var timer = new PeriodicTimer(_options.Interval);
            // do/while sends a report before the first wait on the timer tick.
            do
            {
                await ReportOnceAsync(nodeId, nodeName, stoppingToken);
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException)
        {
            // Host shutting down.
        }
    }

    private async Task ReportOnceAsync(Guid nodeId, string nodeName, CancellationToken stoppingToken)
    {
        var snapshot = _latest.Current;
        if (snapshot is null)
            return; // nothing has been observed yet - nothing honest to report

        // A failed report must not take the host down: the next interval will report again.
        try
        {
            // The path is relative, so it relies on the base address of the "control-plane"
            // client. ToArray and new Dictionary copy the snapshot's collections, and an empty
            // auth-kind map is sent as null.
            using var response = await _clients.CreateClient("control-plane")
                .PutAsJsonAsync(
                    $"/api/nodes/{nodeId:D}/capabilities",
                    new ReportNodeCapabilitiesRequest(
                        nodeName,
                        snapshot.AgentKeys.ToArray(),
                        snapshot.AuthKinds.Count == 0 ? null : new Dictionary<string, string>(snapshot.AuthKinds),
                        ExecutionNode.CurrentResultProtocolVersion,
                        _activeComplianceOverrides,
                        // Null when this machine has not declared an owner; never sends the empty string.
                        string.IsNullOrWhiteSpace(_agentOptions.SessionOwnerEmail)
                            ? null
                            : _agentOptions.SessionOwnerEmail.Trim(),
                        LocalAgentVersion.Current),
                    stoppingToken);

            // A non-success status is only logged. The next tick reports again.
            if (!response.IsSuccessStatusCode)
                LogReportRejected(_logger, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Rethrown only when shutdown was requested, so the catch in ExecuteAsync ends the
            // loop. A timeout's TaskCanceledException falls through to the next catch instead.
            throw;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Only these three exception types are swallowed. Any other type escapes
            // ReportOnceAsync and ends the loop.
            LogReportFailed(_logger, ex);
        }
    }

    private static CapabilityReportingOptions Validated(IOptions<CapabilityReportingOptions> options)
    {
        // A null Value falls back to defaults. Validate then throws for a zero or negative
        // Interval, which PeriodicTimer would reject anyway.
        var value = (options ?? throw new ArgumentNullException(nameof(options))).Value ?? new CapabilityReportingOptions();
        value.Validate();
        return value;
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The Control Plane rejected this machine's capability report with HTTP {StatusCode}.")]
    private static partial void LogReportRejected(ILogger logger, int statusCode);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Could not deliver this machine's capability report; will retry on the next interval.")]
    private static partial void LogReportFailed(ILogger logger, Exception exception);

    [LoggerMessage(EventId = 2560, Level = LogLevel.Information,
        Message = "This machine declares a session owner (ADR-066 §10): only that person's work will run on its claude-code, codex and cursor-cli Subscription seats.")]
    private static partial void LogSessionRestricted(ILogger logger);
}
