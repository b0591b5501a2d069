using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Pairs a workflow with the step a run of the chosen revision starts from.
/// </summary>
public sealed record WorkflowRevisionEntryPoint(Guid WorkflowId, WorkflowStep EntryStep);

/// <summary>
/// Add calls stage records; they are not written until the unit of work saves.
/// </summary>
public interface IWorkflowRunStore
{
    Task<WorkflowRun?> GetRunAsync(Guid runId, CancellationToken cancellationToken = default);
    Task<WorkflowRunDetail?> GetRunDetailAsync(Guid runId, CancellationToken cancellationToken = default);
    void Add(WorkflowRun run);
    void Add(WorkflowStepRun stepRun);
    void Add(WorkflowInteraction interaction);

    /// <summary>
    /// Resolves the workflow, persisted entry node, and selected revision through the explicit workflow
    /// descriptor. Source status and legacy reference/default-revision columns are never execution authority.
    /// </summary>
    Task<WorkflowRevisionEntryPoint?> GetRevisionEntryPointAsync(
        Guid workflowRevisionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyset paging after the last seen creation time and id; the default returns an empty list,
    /// so stores that do not override it report no transitions.
    /// </summary>
    public Task<IReadOnlyList<WorkflowTransition>> ListTransitionsAfterAsync(
        Guid runId,
        DateTimeOffset? afterCreatedAt,
        Guid? afterId,
        int limit,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<WorkflowTransition>>([]);
}
