/*
 * Read-only summary of a task with its project, repository names and status; LatestExecution may
 * be null.
 */
using AgentOrchestrator.Domain.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public sealed record RecentTaskSummary(
    Guid Id,
    string Title,
    Guid ProjectId,
    string ProjectName,
    IReadOnlyList<string> RepositoryNames,
    DevelopmentTaskStatus Status,
    DateTimeOffset CreatedAt,
    TaskExecutionSummary? LatestExecution);
