/*
 * Builds a workflow's draft from task steps, human steps and steps that point at a child workflow
 * revision, joins them with outcome edges, then publishes the draft as a revision or archives the
 * workflow. Every draft edit and publish carries expectedDraftVersion, the draft version the
 * caller last saw. Additions and updates return the affected step or edge, while removals return a
 * bare Result.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public interface IWorkflowAuthoringApplicationService
{
    Task<Result<Workflow>> CreateAsync(
        Guid projectId, string name, string description,
        CancellationToken cancellationToken = default);

    Task<Result<WorkflowDraftStep>> AddDraftTaskStepAsync(
        Guid workflowId, int expectedDraftVersion, bool isEntry,
        string title, string instructions, IReadOnlyList<Guid> requestedAgentIds,
        IReadOnlyList<Guid> repositoryIds, Guid? preferredAgentResourceId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// A workflow step points at one specific child revision, not at a workflow id.
    /// </summary>
    Task<Result<WorkflowDraftStep>> AddDraftWorkflowStepAsync(
        Guid workflowId, int expectedDraftVersion, bool isEntry,
        string title, Guid childWorkflowRevisionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Here isEntry is nullable, unlike in the add methods.
    /// </summary>
    Task<Result<WorkflowDraftStep>> UpdateDraftTaskStepAsync(
        Guid workflowId, int expectedDraftVersion, Guid stepId,
        bool? isEntry, string title, string instructions,
        IReadOnlyList<Guid> requestedAgentIds, IReadOnlyList<Guid> repositoryIds,
        Guid? preferredAgentResourceId, CancellationToken cancellationToken = default);

    Task<Result> RemoveDraftStepAsync(
        Guid workflowId, int expectedDraftVersion, Guid stepId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishing returns a WorkflowRevision and, like the draft edits, takes the expected draft
    /// version.
    /// </summary>
    Task<Result<WorkflowRevision>> PublishAsync(
        Guid workflowId, int expectedDraftVersion,
        CancellationToken cancellationToken = default);

    // ------------------------------------------------------------------
    // Human step metadata and edges
    // ------------------------------------------------------------------
    Task<Result<WorkflowDraftStep>> AddDraftHumanStepAsync(
        Guid workflowId, int expectedDraftVersion, bool isEntry,
        string title, HumanStepKind kind, string prompt, TimeSpan responseWindow,
        string defaultResponseOnTimeout,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Kind and responseWindow are nullable here, while title, prompt and the timeout default stay
    /// plain strings.
    /// </summary>
    Task<Result<WorkflowDraftStep>> UpdateDraftHumanStepAsync(
        Guid workflowId, int expectedDraftVersion, Guid stepId,
        bool? isEntry, string title, HumanStepKind? kind, string prompt,
        TimeSpan? responseWindow, string defaultResponseOnTimeout,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// An edge leaves a source step on one WorkflowOutcome and enters a target step; maxTraversals
    /// is optional and isContinuation defaults to false.
    /// </summary>
    Task<Result<WorkflowDraftEdge>> AddDraftEdgeAsync(
        Guid workflowId, int expectedDraftVersion, Guid sourceStepId,
        WorkflowOutcome outcome, Guid targetStepId, int? maxTraversals,
        bool isContinuation = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the target, traversal cap and continuation flag are passed, so this call cannot change
    /// the edge's source or outcome.
    /// </summary>
    Task<Result<WorkflowDraftEdge>> ReplaceDraftEdgeAsync(
        Guid workflowId, int expectedDraftVersion, Guid edgeId,
        Guid targetStepId, int? maxTraversals, bool isContinuation = false,
        CancellationToken cancellationToken = default);

    Task<Result> RemoveDraftEdgeAsync(
        Guid workflowId, int expectedDraftVersion, Guid edgeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archiving takes no draft version, unlike the draft edits and publish.
    /// </summary>
    Task<Result<Workflow>> ArchiveAsync(
        Guid workflowId, CancellationToken cancellationToken = default);
}
