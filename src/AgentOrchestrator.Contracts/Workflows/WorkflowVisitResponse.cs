/*
 * Response shape for one visit to a workflow step within a run, linking it to the step, an
 * optional task and an optional execution, with its context, input, status and result.
 */
using AgentOrchestrator.Contracts.Executions;

namespace AgentOrchestrator.Contracts.Workflows;

/// <summary>
/// Continuation defaults to null, so callers may leave out that last positional argument.
/// </summary>
public sealed record WorkflowVisitResponse(
    Guid Id,
    Guid WorkflowRunId,
    Guid WorkflowStepId,
    Guid? TaskId,
    Guid? ExecutionId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? AdvancedAt,
    WorkflowStepContextResponse InboundContext,
    string RootInput,
    string TaskTitle,
    string ExecutionStatus,
    ExecutionResultResponse Result,
    WorkflowVisitContinuationResponse? Continuation = null
);
