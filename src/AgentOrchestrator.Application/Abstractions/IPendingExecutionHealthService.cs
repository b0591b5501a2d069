/*
 * Health probe that returns the maximum pending reevaluation count as a long.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IPendingExecutionHealthService
{
    Task<long> ComputeMaxPendingReevaluationCountAsync(
        CancellationToken cancellationToken = default);
}
