using System.Net.Http.Json;
using AgentOrchestrator.Contracts.LocalAgents;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// The drain-and-post loop of local-agent log relay: on start
/// and then on each tick, takes everything buffered locally -- capped at the server's
/// per-request limit, the excess counted as dropped -- and POSTs it, with this machine's
/// local overflow count, to the Control Plane. A failed POST is not retried: its entries
/// are counted as dropped and the count rides the next batch. The loop never propagates a
/// relay failure, so a Control Plane outage cannot fault the host.
/// </summary>
/// <remarks>
/// <para>On shutdown: flushes whatever is still buffered with
/// a short bounded timeout, so a machine stopping inside one flush interval still lands its
/// tail end. Because a failed POST counts its entries as dropped rather than retrying them,
/// relay is never ingested twice and shutdown cannot hang past the timeout.</para>
/// </remarks>
public sealed partial class LogRelayHostedService(
    IHttpClientFactory clients,
    LogRelayBuffer buffer,
    IOptions<LocalAgentOptions> agentOptions,
    IOptions<LogRelayOptions> relayOptions,
    ILogger<LogRelayHostedService> logger) : BackgroundService
{
    private readonly IHttpClientFactory _clients = clients ?? throw new ArgumentNullException(nameof(clients));
    private readonly LogRelayBuffer _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
    private readonly LocalAgentOptions _agentOptions =
        (agentOptions ?? throw new ArgumentNullException(nameof(agentOptions))).Value;
    private readonly LogRelayOptions _options = Validated(relayOptions);
    private readonly ILogger<LogRelayHostedService> _logger = logger
        ?? throw new ArgumentNullException(nameof(logger));

    // Overflow counts not yet reported to the server: they ride the next batch.
    private long _unreportedDroppedCount;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without relay enabled or a usable node identity there is no route to post to, so the
        // loop never starts.
        if (!_options.Enabled || !_agentOptions.TryGetNodeIdentity(out var nodeId, out var nodeName))
        {
            return;
        }

        var stopping = false;
        try
        {
            using var timer = new PeriodicTimer(_options.FlushInterval);
            // do/while flushes once right away at start, before the first timer tick.
            do
            {
                await FlushOnceAsync(nodeId, nodeName, stoppingToken).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Shutdown; flush what is left below.
            stopping = true;
        }

        if (!stopping)
        {
            return;
        }

        // The shutdown flush uses its own 5-second token because stoppingToken is already
        // cancelled.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await FlushOnceAsync(nodeId, nodeName, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Bounded shutdown: flush what landed, accept the rest as the documented loss.
        }
    }

    private async Task FlushOnceAsync(Guid nodeId, string nodeName, CancellationToken cancellationToken)
    {
        var (drained, droppedFromBuffer) = _buffer.DrainAll();
        // Keeps the newest 200. Example: 260 drained sends the last 200 and counts 60 as trimmed.
        var batch = drained.Count <= RelayLogEntriesLimits.MaxEntriesPerBatch
            ? drained
            : drained.Skip(drained.Count - RelayLogEntriesLimits.MaxEntriesPerBatch).ToArray();

        // Entries cut from the drained run by the per-request cap were observed too: they
        // count toward this batch's drops, so a cap cut is never silent.
        var trimmedFromDrain = drained.Count - batch.Count;
        // Combines drops from an earlier failed post, buffer overflow and the cap trim into the
        // count sent with this batch.
        var droppedThisTick = _unreportedDroppedCount + droppedFromBuffer + trimmedFromDrain;
        // With nothing to send and nothing to report, no request is made.
        if (batch.Count == 0 && droppedThisTick == 0)
        {
            return;
        }

        try
        {
            using var response = await _clients.CreateClient("control-plane").PostAsJsonAsync(
                $"/api/nodes/{nodeId:D}/logs",
                new RelayLogEntriesRequest(nodeName, batch, droppedThisTick),
                cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // Counts are cleared only after a success status, so a failure keeps reporting
                // them.
                _unreportedDroppedCount = 0;
            }
            else
            {
                // Not retried: the rejected entries count as dropped in the next batch.
                _unreportedDroppedCount = droppedThisTick + batch.Count;
                LogRelayRejected(_logger, (int)response.StatusCode);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stopping; keep the batch accounted as dropped either way.
            _unreportedDroppedCount = droppedThisTick + batch.Count;
            throw;
        }
        catch (Exception)
        {
            // Count the batch as dropped. Deliberately not logged: a failing relay must
            // never feed back into the relay.
            _unreportedDroppedCount = droppedThisTick + batch.Count;
        }
    }

    private static LogRelayOptions Validated(IOptions<LogRelayOptions> options)
    {
        // A null Value falls back to the defaults; a bad setting throws here and fails
        // construction of the service.
        var value = (options ?? throw new ArgumentNullException(nameof(options))).Value ?? new LogRelayOptions();
        value.Validate();
        return value;
    }

    // A rejected relay batch indicates Control Plane trouble. This category is excluded
    // from relay, so the warning shows in the local logs only.
    [LoggerMessage(Level = LogLevel.Warning, Message = "The Control Plane rejected this machine's log relay batch with HTTP {StatusCode}.")]
    private static partial void LogRelayRejected(ILogger logger, int statusCode);
}
