/*
 * Loads workflows, revisions and paged listings, and registers drafts, edges, revisions and
 * repository links through synchronous Add and Remove overloads. It also answers nesting questions
 * across workflow revisions.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public interface IWorkflowStore
{
    /// <summary>
    /// Three single-workflow loads exist, for general, display and update use, so callers pick one
    /// by purpose.
    /// </summary>
    Task<Workflow> GetWorkflowAsync(Guid workflowId,
        CancellationToken cancellationToken = default);
    Task<Workflow> GetWorkflowForDisplayAsync(Guid workflowId,
        CancellationToken cancellationToken = default);
    Task<Workflow> GetWorkflowForUpdateAsync(Guid workflowId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// A revision is looked up by both its workflow id and its revision id.
    /// </summary>
    Task<WorkflowRevision> GetWorkflowRevisionAsync(Guid workflowId, Guid revisionId,
        CancellationToken cancellationToken = default);
    Task<int> GetRevisionCountAsync(Guid workflowId,
        CancellationToken cancellationToken = default);
    Task<Page<WorkflowRevisionSelection>> ListProjectWorkflowRevisionsAsync(
        Guid projectId, int limit, int offset,
        CancellationToken cancellationToken = default);
    void Add(Workflow workflow);
    void Add(WorkflowDraftStep draftStep);
    void Add(WorkflowDraftEdge draftEdge);
    /// <summary>
    /// Draft edges are the only type here with a Remove overload.
    /// </summary>
    void Remove(WorkflowDraftEdge draftEdge);
    void Add(WorkflowRevision revision);
    void Add(WorkflowDraftStepRepository repositoryLink);
    /// <summary>
    /// Takes any number of root revision ids and returns nested-target snapshots keyed by Guid.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot>>
        ResolveNestedClosureAsync(
            IEnumerable<Guid> rootRevisionIds,
            CancellationToken cancellationToken = default);

    Task<bool> IsNestedByAnActiveParentAsync(
        Guid workflowId, CancellationToken cancellationToken = default);
    Task<Page<WorkflowSummary>> ListProjectWorkflowsAsync(
        Guid projectId, int limit, int offset,
        CancellationToken cancellationToken = default);
}
