/*
 * Reconciles orphaned executions in batches of batchSize and returns an
 * ExecutionReconciliationResult.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IExecutionReconciliationService
{
    Task<ExecutionReconciliationResult> ReconcileOrphanedExecutionsAsync(
        int batchSize,
        CancellationToken cancellationToken = default);
}
