/*
 * Immutable task snapshot for listings; LatestExecution is null when no execution summary is
 * supplied.
 */
using AgentOrchestrator.Domain.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public sealed record ProjectTaskSummary(
    Guid Id,
    string Title,
    string Description,
    DevelopmentTaskStatus Status,
    DateTimeOffset CreatedAt,
    TaskExecutionSummary? LatestExecution);
