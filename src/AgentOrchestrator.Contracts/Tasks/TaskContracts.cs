/*
 * Records that carry task data through the contracts layer: a project-scoped creation request,
 * plus responses for a project's task list, one execution, a cross-project recent-task list and a
 * full task. The two list responses each nest a nullable TaskExecutionResponse for the latest
 * execution.
 */
using AgentOrchestrator.Contracts.Common;
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.Tasks;

/// <summary>
/// Implements IProjectScopedRequest; PreferredAgentResourceId defaults to null when omitted.
/// </summary>
public sealed record CreateTaskRequest(
    Guid ProjectId,
    string Title,
    string Description,
    IReadOnlyList<Guid> RequestedAgentIds,
    IReadOnlyList<Guid> RepositoryIds,
    Guid? PreferredAgentResourceId = null) : IProjectScopedRequest;

public sealed record ProjectTaskResponse(
    Guid Id,
    string Title,
    string Description,
    string Status,
    DateTimeOffset CreatedAt,
    TaskExecutionResponse? LatestExecution);

/// <summary>
/// StartedAt, CompletedAt and every agent and resource field are nullable; status is a plain
/// string.
/// </summary>
public sealed record TaskExecutionResponse(
    Guid Id,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? AgentName,
    string? AgentKey,
    string? AgentAccessMode,
    string? AgentResourceName,
    string? AgentResourceModel,
    string? AgentResourceExecutionMode,
    string? AgentResourceReasoningEffort);

public sealed record RecentTaskResponse(
    Guid Id,
    string Title,
    Guid ProjectId,
    string ProjectName,
    IReadOnlyList<string> RepositoryNames,
    string Status,
    DateTimeOffset CreatedAt,
    TaskExecutionResponse? LatestExecution);

/// <summary>
/// Template source, version and creator fields default to null, so callers may omit them.
/// </summary>
public sealed record TaskResponse(
    Guid Id,
    Guid ProjectId,
    string Title,
    string Description,
    IReadOnlyList<Guid> RequestedAgentIds,
    IReadOnlyList<Guid> RepositoryIds,
    string Status,
    Guid? PreferredAgentResourceId = null,
    Guid? SourceTaskTemplateId = null,
    int? SourceTaskTemplateVersion = null,
    Guid? CreatedByUserId = null);
