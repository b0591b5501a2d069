/*
 * Contract for releasing expired resource allocations in batches of a caller-given size. The
 * result reports how many allocations were recovered, which ones they were (with the execution,
 * resource, organization and release time of each), and how long the pass took.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IResourceAllocationRecoveryService
{
    Task<ResourceAllocationRecoveryResult> RecoverExpiredAllocationsAsync(
        int batchSize,
        CancellationToken cancellationToken = default);
}

public sealed record RecoveredAllocationInfo(
    Guid AllocationId,
    Guid ExecutionId,
    Guid AgentResourceId,
    Guid OrganizationId,
    DateTimeOffset ReleasedAt);

public sealed record ResourceAllocationRecoveryResult(
    int RecoveredCount,
    IReadOnlyList<RecoveredAllocationInfo> RecoveredAllocations,
    TimeSpan Duration)
{
    /// <summary>
    /// Shared result with a zero count, an empty list and zero duration, for a pass that recovers
    /// nothing.
    /// </summary>
    public static readonly ResourceAllocationRecoveryResult Empty = new(
        RecoveredCount: 0,
        RecoveredAllocations: [],
        Duration: TimeSpan.Zero);
}
