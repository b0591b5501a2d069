/*
 * Stands in for workflow persistence when none is configured. Every read returns null, zero,
 * false, an empty page or an empty map, and every write, Remove included, throws
 * NotSupportedException when it is called, before any save.
 */
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured workflow persistence. Reads find nothing; writes fail
/// rather than silently discarding.
/// </summary>
public sealed class NullWorkflowStore : IWorkflowStore
{
    /// <summary>
    /// Null for any id, so callers always take their not-found path.
    /// </summary>
    public Task<Workflow?> GetWorkflowAsync(Guid workflowId, CancellationToken cancellationToken = default)
        => Task.FromResult<Workflow?>(null);

    public Task<Workflow?> GetWorkflowForDisplayAsync(Guid workflowId, CancellationToken cancellationToken = default)
        => Task.FromResult<Workflow?>(null);

    /// <summary>
    /// The update read finds nothing either, so an edit cannot start.
    /// </summary>
    public Task<Workflow?> GetWorkflowForUpdateAsync(Guid workflowId, CancellationToken cancellationToken = default)
        => Task.FromResult<Workflow?>(null);

    public Task<WorkflowRevision?> GetWorkflowRevisionAsync(
        Guid workflowId,
        Guid revisionId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<WorkflowRevision?>(null);

    /// <summary>
    /// Zero, consistent with no workflow ever being found.
    /// </summary>
    public Task<int> GetRevisionCountAsync(Guid workflowId, CancellationToken cancellationToken = default)
        => Task.FromResult(0);

    /// <summary>
    /// An empty page whatever limit and offset ask for.
    /// </summary>
    public Task<Page<WorkflowRevisionSelection>> ListProjectWorkflowRevisionsAsync(
        Guid projectId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<WorkflowRevisionSelection>(Array.Empty<WorkflowRevisionSelection>(), 0));

    /// <summary>
    /// Throws at the Add call itself, so a create fails where it is issued rather than later at
    /// save.
    /// </summary>
    public void Add(Workflow workflow) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(WorkflowDraftStep draftStep) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(WorkflowDraftEdge draftEdge) => throw new NotSupportedException("Persistence is not configured.");
    /// <summary>
    /// Remove fails the same way, although there is nothing it could remove.
    /// </summary>
    public void Remove(WorkflowDraftEdge draftEdge) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(WorkflowRevision revision) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(WorkflowDraftStepRepository repositoryLink) => throw new NotSupportedException("Persistence is not configured.");

    /// <summary>
    /// An empty map: with no stored revisions, no root revision has nested targets to resolve.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot>> ResolveNestedClosureAsync(
        IEnumerable<Guid> rootRevisionIds,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot>>(
            new Dictionary<Guid, WorkflowNestedTargetSnapshot>());

    /// <summary>
    /// False, so a caller sees the workflow as nested by no active parent.
    /// </summary>
    public Task<bool> IsNestedByAnActiveParentAsync(Guid workflowId, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// <summary>
    /// Project listings are empty pages, like the revision listing above.
    /// </summary>
    public Task<Page<WorkflowSummary>> ListProjectWorkflowsAsync(
        Guid projectId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<WorkflowSummary>(Array.Empty<WorkflowSummary>(), 0));
}
