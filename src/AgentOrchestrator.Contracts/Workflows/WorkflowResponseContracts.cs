/*
 * Immutable records for workflow responses: a visit continuation state, an execution summary with
 * an optional pull request link, a transition between step runs, and a step definition. They carry
 * only values and IDs, with no behavior or validation.
 */
using System;
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.Workflows;

public sealed record WorkflowVisitContinuationResponse(
    string State,
    string Reason);

public sealed record ExecutionResultResponse(
    string Summary,
    string? PullRequestUrl);

/// <summary>
/// Edge and successor IDs are nullable, so a transition can be recorded without either.
/// </summary>
public sealed record WorkflowTransitionResponse(
    Guid Id,
    Guid WorkflowRunId,
    Guid WorkflowStepRunId,
    DateTimeOffset CreatedAt,
    string Outcome,
    Guid? SelectedEdgeId,
    Guid? SuccessorWorkflowStepRunId,
    string Reason);

/// <summary>
/// The trailing parameters default to null, so positional construction can omit them.
/// </summary>
public sealed record WorkflowStepResponse(
    Guid Id,
    string TargetKind,
    bool IsEntry,
    string Title,
    string? Instructions,
    IReadOnlyList<Guid> RequestedAgentIds,
    IReadOnlyList<Guid> RepositoryIds,
    Guid? PreferredAgentResourceId,
    Guid? ChildWorkflowRevisionId,
    Guid? SourceTaskTemplateId = null,
    int? SourceTaskTemplateVersion = null,
    string? HumanKind = null,
    string? Prompt = null,
    int? ResponseWindowSeconds = null,
    string? DefaultResponseOnTimeout = null);
