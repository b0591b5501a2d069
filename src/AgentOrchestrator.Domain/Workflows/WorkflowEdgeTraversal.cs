using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// Running count of how many times one run has already taken one specific <see cref="WorkflowEdge"/> — the
/// durable source of truth for <see cref="WorkflowEdge.MaxTraversals"/> enforcement, kept separate from
/// <see cref="WorkflowStepRun"/> on purpose: a step attempt is physical (one row per attempt, RFC:33 §7.2-
/// OQ-1, §11.17) while "how many times has this edge been taken" is logical for the whole run, regardless
/// of which attempt each traversal happened on.
///
/// <c>WorkflowStepRunService.RecordOutcome</c> increments this with an atomic upsert; see
/// <c>WorkflowEdgeTraversalConfiguration</c> for the one non-obvious part of that design (why the row's
/// declared identity key is <c>(WorkflowRunId, WorkflowEdgeId)</c> and nothing more, rather than a natural
/// standalone <c>Id</c>).
/// </summary>
public sealed class WorkflowEdgeTraversal : Entity
{
    // EF Core constructor
    private WorkflowEdgeTraversal() { }

    public required Guid WorkflowRunId { get; init; }

    public required Guid WorkflowEdgeId { get; init; }

    /// <summary>
    /// Private init with no setter: this entity never raises its own count, so an in-memory
    /// instance can lag behind the stored row.
    /// </summary>
    public int Count { get; private init; }

    /// <summary>
    /// Identity factory only — the real "+1" accounting is done via an atomic upsert (see
    /// <c>WorkflowEdgeTraversalConfiguration</c>), not an entity-level method on a tracked instance, so this
    /// never itself encodes "increment".
    /// </summary>
    public static WorkflowEdgeTraversal Create(Guid workflowRunId, Guid workflowEdgeId, int count = 1)
    {
        // Empty ids are rejected because the pair of run id and edge id is what identifies the
        // row.
        if (workflowRunId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowRunId is required.", nameof(workflowRunId));
        }
        if (workflowEdgeId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowEdgeId is required.", nameof(workflowEdgeId));
        }
        // A row exists only once the edge has been taken, so zero or negative counts are refused;
        // the default 1 fits a first traversal.
        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, "Count must be at least 1.");
        }

        return new WorkflowEdgeTraversal
        {
            WorkflowRunId = workflowRunId,
            WorkflowEdgeId = workflowEdgeId,
            Count = count,
        };
    }
}
