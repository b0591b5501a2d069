using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// An edge between two work steps of a <see cref="WorkflowDraft"/>, consumed (on Save) by
/// <see cref="WorkflowRevision.Create"/> to snapshot it into an immutable <see cref="WorkflowEdge"/>. Draft
/// children, like <see cref="WorkflowDraftStep"/>, can be replaced in-place by authoring — validation runs
/// as a whole graph at Save / Run time (<see cref="WorkflowRevision.Create"/>), not per mutation, so
/// mid-authoring multiple entries, extra incoming edges, and cycles are tolerated in the draft graph.
/// </summary>
public sealed class WorkflowDraftEdge : Entity
{
    // EF Core constructor
    private WorkflowDraftEdge() { }

    /// <summary>
    /// Foreign key to the owning draft; required so a draft edge can never be built without its
    /// parent.
    /// </summary>
    public required Guid WorkflowDraftId { get; init; }

    /// <summary>
    /// Source and outcome are init-only: Replace can retarget an edge but never move it to another
    /// source or outcome, so the pair keeps naming the same slot.
    /// </summary>
    public Guid SourceStepId { get; private init; }

    public WorkflowOutcome Outcome { get; private init; }

    public Guid TargetStepId { get; private set; }

    /// <summary>
    /// Null means no traversal cap on this edge; the value is only carried here and checked when
    /// the whole graph is validated.
    /// </summary>
    public int? MaxTraversals { get; private set; }

    /// <summary>
    /// True for a <see cref="WorkflowOutcome.NoChange"/> edge that hands its work on to another step already
    /// mid-work that same cycle (instead of that step giving up) — the destination step's existing session
    /// continues via the step's traversal-1 conversation shape, rather than starting a fresh session.
    /// Only meaningful on <see cref="WorkflowOutcome.NoChange"/> edges. See
    /// <see cref="WorkflowEdge.IsContinuation"/>.
    /// </summary>
    public bool IsContinuation { get; private set; }

    internal static WorkflowDraftEdge Create(
        Guid workflowDraftId,
        Guid sourceStepId,
        WorkflowOutcome outcome,
        Guid targetStepId,
        int? maxTraversals,
        bool isContinuation = false) =>
        new()
        {
            WorkflowDraftId = workflowDraftId,
            SourceStepId = sourceStepId,
            Outcome = outcome,
            TargetStepId = targetStepId,
            MaxTraversals = maxTraversals,
            IsContinuation = isContinuation,
        };

    /// <summary>
    /// Overwrites the target, cap and continuation flag together; an omitted isContinuation resets
    /// the flag to false rather than keeping the old value.
    /// </summary>
    internal void Replace(Guid targetStepId, int? maxTraversals, bool isContinuation = false)
    {
        TargetStepId = targetStepId;
        MaxTraversals = maxTraversals;
        IsContinuation = isContinuation;
    }
}
