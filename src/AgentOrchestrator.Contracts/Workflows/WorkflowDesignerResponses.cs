/*
 * Positional records shape workflow revision, run-start and run-detail data; they get immutable
 * properties and value-based equality from the compiler.
 */
namespace AgentOrchestrator.Contracts.Workflows;

/// <summary>
/// Same identity fields as the full revision response, without the step and edge lists.
/// </summary>
public sealed record WorkflowRevisionSummaryResponse(
    Guid Id,
    int Number,
    DateTimeOffset CreatedAt);

public sealed record WorkflowRevisionResponse(
    Guid Id,
    int Number,
    DateTimeOffset CreatedAt,
    IReadOnlyList<WorkflowStepResponse> Steps,
    IReadOnlyList<WorkflowEdgeResponse> Edges);

public sealed record WorkflowRevisionSelectionResponse(
    Guid WorkflowId,
    Guid RevisionId,
    string WorkflowName,
    int RevisionNumber,
    DateTimeOffset CreatedAt);

/// <summary>
/// RootInput defaults to null, so a request can be built with no arguments.
/// </summary>
public sealed record StartWorkflowRunRequest(string? RootInput = null);

public sealed record WorkflowRunDetailResponse(
    Guid RequestedRunId,
    IReadOnlyList<WorkflowRunResponse> Runs,
    IReadOnlyList<WorkflowVisitResponse> Visits,
    IReadOnlyList<WorkflowTransitionResponse> Transitions);
