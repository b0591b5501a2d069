namespace AgentOrchestrator.Application.Abstractions;

public interface IResourceAllocationRecoveryService
{
    /// <summary>
    /// Frees at most batchSize expired allocations per call.
    /// </summary>
    Task<ResourceAllocationRecoveryResult> RecoverExpiredAllocationsAsync(
        int batchSize,
        CancellationToken cancellationToken = default);
}
