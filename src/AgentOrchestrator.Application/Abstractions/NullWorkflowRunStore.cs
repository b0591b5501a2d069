using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured workflow run persistence. Reads find nothing; writes fail
/// rather than silently discarding, so a run is never reported started without being stored.
/// </summary>
public sealed class NullWorkflowRunStore : IWorkflowRunStore
{
    public Task<WorkflowRun?> GetRunAsync(Guid runId, CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowRun?>(null);

    public Task<WorkflowRunDetail?> GetRunDetailAsync(Guid runId, CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowRunDetail?>(null);

    public void Add(WorkflowRun run) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(WorkflowStepRun stepRun) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(WorkflowInteraction interaction) => throw new NotSupportedException("Persistence is not configured.");

    public Task<WorkflowRevisionEntryPoint?> GetRevisionEntryPointAsync(
        Guid workflowRevisionId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowRevisionEntryPoint?>(null);
}
