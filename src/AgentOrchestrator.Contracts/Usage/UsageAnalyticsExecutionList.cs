using AgentOrchestrator.Contracts.Common;

namespace AgentOrchestrator.Contracts.Usage;

/// <summary>
/// One execution inside the organization usage analytics page.
/// </summary>
public sealed record TaskUsageRecordResponse(
    int AttemptCount,
    Guid ExecutionId,
    string Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset CompletedAt,
    string? AgentKey,
    string AccessMode,
    string? Model,
    int? InputTokens,
    int? OutputTokens,
    decimal? EstimatedCostUsd);

/// <summary>
/// Organization-wide usage summary.
/// </summary>
public sealed record OrganizationUsageSummaryResponse(
    DateTimeOffset PeriodStart,
    DateTimeOffset PeriodEnd,
    int TotalExecutions,
    double TotalDurationSeconds,
    long TotalInputTokens,
    long TotalOutputTokens,
    decimal TotalEstimatedCostUsd);
