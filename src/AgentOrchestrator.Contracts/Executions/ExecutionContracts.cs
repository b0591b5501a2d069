/*
 * Declares immutable record types for execution data: a flattened execution view, plus request and
 * response shapes for releasing or renewing an execution lease.
 */
namespace AgentOrchestrator.Contracts.Executions;

/// <summary>
/// Holds the execution's own fields beside nullable task, agent, resource and node details, so one
/// record carries both.
/// </summary>
public sealed record ExecutionResponse(
    Guid Id,
    Guid TaskId,
    string Status,
    Guid? AgentResourceId,
    int AttemptCount,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? Summary,
    string? Error,
    string? PullRequestUrl,
    DateTimeOffset? DeadLetteredAt,
    string? TaskTitle,
    string? TaskDescription,
    string? AgentName,
    string? AgentKey,
    string? AgentResourceName,
    string? AgentResourceDescription,
    string? AgentResourceAccessMode,
    string? AgentResourceModel,
    string? AgentResourceExecutionMode,
    string? AgentResourceReasoningEffort,
    string? ExecutionNodeName);

public sealed record ReleaseExecutionLeaseRequest(Guid AllocationId, Guid LeaseToken);

/// <summary>
/// ExtendBy is a relative duration, while the renewal response carries an absolute LeaseExpiresAt.
/// </summary>
public sealed record RenewExecutionLeaseRequest(
    Guid AllocationId,
    Guid LeaseToken,
    TimeSpan ExtendBy);

public sealed record RenewedExecutionLeaseResponse(
    Guid AllocationId,
    Guid LeaseToken,
    DateTimeOffset LeaseExpiresAt,
    DateTimeOffset? LastHeartbeatAt);
