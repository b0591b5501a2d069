/*
 * Claims up to maxCount pending executions and returns their ids.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IExecutionClaimService
{
    Task<IReadOnlyList<Guid>> ClaimNextPendingBatchAsync(
        int maxCount,
        CancellationToken cancellationToken = default);
}
