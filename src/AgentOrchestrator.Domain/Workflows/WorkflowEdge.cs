using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// The frozen snapshot of a <see cref="WorkflowDraftEdge"/> at Save, produced by
/// <see cref="WorkflowRevision.Create"/>. See <see cref="WorkflowDraftEdge.MaxTraversals"/> — the same
/// guardrail, and the same boxed-<c>int?</c> sentinel rationale (§11.17), carried here for Save-time
/// validation; per-run traversals are counted separately (<see cref="WorkflowEdgeTraversal"/>), never here.
/// </summary>
public sealed class WorkflowEdge : Entity
{
    // EF Core constructor
    private WorkflowEdge() { }

    /// <summary>
    /// Belongs to exactly one revision; source and target ids are step ids of that same revision,
    /// mapped from draft ids in WorkflowRevision.Create.
    /// </summary>
    public required Guid WorkflowRevisionId { get; init; }

    public Guid SourceStepId { get; private init; }

    public WorkflowOutcome Outcome { get; private init; }

    public Guid TargetStepId { get; private init; }

    /// <summary>
    /// Every property is init-only, so an edge never changes after Save; a run's per-edge counts
    /// live in WorkflowEdgeTraversal.
    /// </summary>
    public int? MaxTraversals { get; private init; }

    public bool IsContinuation { get; private init; }

    internal static WorkflowEdge Create(
        Guid workflowRevisionId,
        Guid sourceStepId,
        WorkflowOutcome outcome,
        Guid targetStepId,
        int? maxTraversals,
        bool isContinuation = false) =>
        new()
        {
            WorkflowRevisionId = workflowRevisionId,
            SourceStepId = sourceStepId,
            Outcome = outcome,
            TargetStepId = targetStepId,
            MaxTraversals = maxTraversals,
            IsContinuation = isContinuation,
        };
}
