/*
 * Response shapes for a workflow run. The run record carries identifiers, status text, start and
 * completion times, a visit count, cancellation time and nesting fields (depth, root run, parent
 * step run). It also embeds the terminal execution result and the elapsed-time breakdown record
 * declared below.
 */
using AgentOrchestrator.Contracts.Executions;

namespace AgentOrchestrator.Contracts.Workflows;

/// <summary>
/// Positional record, so its equality compares all thirteen values, each through its own Equals,
/// including the nested result and elapsed records.
/// </summary>
public sealed record WorkflowRunResponse(
    Guid Id,
    Guid WorkflowId,
    Guid WorkflowRevisionId,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int RootTreeVisitCount,
    DateTimeOffset? CancellationRequestedAt,
    int Depth,
    Guid? RootWorkflowRunId,
    Guid? ParentWorkflowStepRunId,
    ExecutionResultResponse TerminalResult,
    WorkflowRunElapsedResponse Elapsed
);

/// <summary>
/// Elapsed-time breakdown for a workflow run, together with its autonomy ratio.
/// </summary>
public sealed record WorkflowRunElapsedResponse(
    double ElapsedSeconds,
    double AgentSeconds,
    double HumanWaitSeconds,
    double QueueSeconds,
    double EngineSeconds,
    double? AutonomyRatio
);
