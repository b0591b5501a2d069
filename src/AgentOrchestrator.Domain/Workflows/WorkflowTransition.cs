/*
 * Records how one step visit's outcome was resolved: the chosen edge and the successor visit it
 * led to, or neither when the run finalized. Create rejects empty run and visit ids and enforces
 * the pairing rule below, then stores the values as given.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>The auditable record of how one visit's outcome ended.</summary>
/// <remarks>
///     A no-enabled-edge finalization records <c>SelectedEdgeId</c> and
///     <c>SuccessorWorkflowStepRunId</c> as null.
/// </remarks>
public sealed class WorkflowTransition : Entity
{
    private WorkflowTransition() { }

    public required Guid WorkflowRunId { get; init; }

    public required Guid WorkflowStepRunId { get; init; }

    public required WorkflowOutcome Outcome { get; init; }

    public Guid? SelectedEdgeId { get; init; }

    public Guid? SuccessorWorkflowStepRunId { get; init; }

    public string? Reason { get; init; }

    /// <summary>
    /// Reason is optional and stored unchanged, with no trimming or length limit.
    /// </summary>
    public static WorkflowTransition Create(
        Guid workflowRunId,
        Guid workflowStepRunId,
        WorkflowOutcome outcome,
        Guid? selectedEdgeId,
        Guid? successorWorkflowStepRunId,
        string? reason = null)
    {
        if (workflowRunId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowRunId is required.", nameof(workflowRunId));
        }

        if (workflowStepRunId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowStepRunId is required.", nameof(workflowStepRunId));
        }

        // The edge and the successor go together: both are set for a taken edge and both are null
        // for a finalization. An edge with no successor visit, or the reverse, throws.
        if (selectedEdgeId.HasValue != successorWorkflowStepRunId.HasValue)
        {
            throw new ArgumentException(
                "SelectedEdgeId and SuccessorWorkflowStepRunId must both be set or both be null.",
                nameof(successorWorkflowStepRunId));
        }

        return new WorkflowTransition
        {
            WorkflowRunId = workflowRunId,
            WorkflowStepRunId = workflowStepRunId,
            Outcome = outcome,
            SelectedEdgeId = selectedEdgeId,
            SuccessorWorkflowStepRunId = successorWorkflowStepRunId,
            Reason = reason
        };
    }
}
