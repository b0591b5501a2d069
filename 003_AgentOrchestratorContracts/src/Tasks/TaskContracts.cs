using AgentOrchestrator.Contracts.Common;
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.Tasks;

/// <summary>
/// Request to create a task in one project; PreferredAgentResourceId defaults to null when omitted.
/// </summary>
public sealed record CreateTaskRequest(
    Guid ProjectId,
    string Title,
    string Description,
    IReadOnlyList<Guid> RequestedAgentIds,
    IReadOnlyList<Guid> RepositoryIds,
    Guid? PreferredAgentResourceId = null) : IProjectScopedRequest;

/// <summary>
/// LatestExecution is null when the task has no run yet.
/// </summary>
public sealed record ProjectTaskResponse(
    Guid Id,
    string Title,
    string Description,
    string Status,
    DateTimeOffset CreatedAt,
    TaskExecutionResponse? LatestExecution);
