/*
 * Immutable positional records carrying workflow data: a full workflow with its draft steps, edges
 * and revision summaries, a shorter list entry, an interaction on a step run, and the body for
 * answering one.
 */
namespace AgentOrchestrator.Contracts.Workflows;

public sealed record WorkflowResponse(
    Guid Id,
    Guid ProjectId,
    string Name,
    string? Description,
    bool IsArchived,
    Guid? CurrentPublishedRevisionId,
    int DraftVersion,
    IReadOnlyList<WorkflowStepResponse> DraftSteps,
    IReadOnlyList<WorkflowEdgeResponse> DraftEdges,
    IReadOnlyList<WorkflowRevisionSummaryResponse> Revisions);

public sealed record WorkflowSummaryResponse(
    Guid Id,
    string Name,
    string? Description,
    bool IsArchived,
    Guid? CurrentPublishedRevisionId,
    DateTimeOffset CreatedAt);

/// <summary>
/// Outcome, Response, AnsweredByUserId and ResolvedAt are nullable, so they can stay empty until
/// the interaction is resolved.
/// </summary>
public sealed record WorkflowInteractionResponse(
    Guid Id,
    Guid WorkflowStepRunId,
    Guid ProjectId,
    string Kind,
    string Prompt,
    string FieldsJson,
    DateTimeOffset Deadline,
    string Status,
    string? Outcome,
    string? Response,
    Guid? AnsweredByUserId,
    DateTimeOffset? ResolvedAt,
    DateTimeOffset CreatedAt);

/// <summary>
/// Both fields are nullable, so a request may carry an approval flag, a text response, both or
/// neither.
/// </summary>
public sealed record AnswerWorkflowInteractionRequest(
    bool? Approve,
    string? Response);
