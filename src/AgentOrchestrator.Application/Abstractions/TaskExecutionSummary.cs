/*
 * Flat snapshot of one execution with its agent and resource settings as strings; StartedAt and
 * CompletedAt are nullable, so callers must handle missing times.
 */
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

public sealed record TaskExecutionSummary(
    Guid Id,
    ExecutionStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string AgentName,
    string AgentKey,
    string AgentAccessMode,
    string AgentResourceName,
    string AgentResourceModel,
    string AgentResourceExecutionMode,
    string AgentResourceReasoningEffort);
