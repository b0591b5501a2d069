using System.Diagnostics;
using AgentOrchestrator.Application.Observability;
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Frees allocations whose lease lapsed without a release, a batch at a time, and records each one
/// as a <see cref="ExecutionEventType.ResourceAllocationRecovered"/> event on its execution.
/// </summary>
public sealed class ResourceAllocationRecoveryService : IResourceAllocationRecoveryService
{
    private readonly IResourceAllocationStore _store;
    private readonly IExecutionEventStore _eventStore;

    public ResourceAllocationRecoveryService(IResourceAllocationStore store, IExecutionEventStore eventStore)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
    }

    public async Task<ResourceAllocationRecoveryResult> RecoverExpiredAllocationsAsync(
        int batchSize,
        CancellationToken cancellationToken = default)
    {
        var started = Stopwatch.GetTimestamp();
        var recovered = await _store.RecoverExpiredBatchAsync(batchSize, cancellationToken).ConfigureAwait(false);
        if (recovered.Count == 0)
        {
            return ResourceAllocationRecoveryResult.Empty;
        }

        var infos = new List<RecoveredAllocationInfo>(recovered.Count);
        foreach (var allocation in recovered)
        {
            var info = new RecoveredAllocationInfo(
                allocation.Id,
                allocation.ExecutionId,
                allocation.AgentResourceId,
                allocation.OrganizationId,
                allocation.ReleasedAt ?? DateTimeOffset.UtcNow);
            infos.Add(info);
            try
            {
                // CancellationToken.None: the allocation is already freed, so its record must not be lost.
                await _eventStore.AppendAsync(
                        allocation.ExecutionId,
                        ExecutionEventType.ResourceAllocationRecovered,
                        $"Allocation {allocation.Id:D} of resource {allocation.AgentResourceId:D} was freed after its lease expired.",
                        cancellationToken: CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Best-effort: a telemetry append must never undo a recovery already made.
            }
        }

        AgentOrchestratorMetrics.AllocationsRecovered.Add(infos.Count);
        return new ResourceAllocationRecoveryResult(infos.Count, infos, Stopwatch.GetElapsedTime(started));
    }
}
