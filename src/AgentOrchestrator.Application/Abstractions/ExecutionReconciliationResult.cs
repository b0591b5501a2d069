/*
 * Reports which executions a reconciliation pass reconciled, how many there were and how long the
 * pass took.
 */
namespace AgentOrchestrator.Application.Abstractions;

public sealed record ExecutionReconciliationResult(
    int ReconciledCount,
    IReadOnlyList<Guid> ReconciledExecutionIds,
    TimeSpan Duration)
{
    /// <summary>
    /// A shared result with a zero count, no ids and zero duration.
    /// </summary>
    public static readonly ExecutionReconciliationResult Empty = new(
        ReconciledCount: 0,
        ReconciledExecutionIds: Array.Empty<Guid>(),
        Duration: TimeSpan.Zero);
}
