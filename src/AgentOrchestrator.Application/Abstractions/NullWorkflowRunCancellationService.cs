using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured workflow run persistence: no run is found, and no signal
/// is ever pending.
/// </summary>
public sealed class NullWorkflowRunCancellationService : IWorkflowRunCancellationService
{
    public Task<Result> CancelRunAsync(Guid workflowRunId, CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(DomainError.NotFound(nameof(WorkflowRun), workflowRunId)));

    public Task<int> ReattemptPendingSignalsAsync(int batchSize, CancellationToken cancellationToken = default)
        => Task.FromResult(0);
}
