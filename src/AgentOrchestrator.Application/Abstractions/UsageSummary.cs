/*
 * Totals of usage over a period, with token counts as long and cost as decimal.
 */
namespace AgentOrchestrator.Application.Abstractions;

public sealed record UsageSummary(
    int TotalExecutions,
    TimeSpan TotalDuration,
    long TotalInputTokens,
    long TotalOutputTokens,
    decimal TotalEstimatedCostUsd)
{
    /// <summary>
    /// Shared all-zero summary, which NullUsageRecordStore returns for every organization and
    /// period.
    /// </summary>
    public static readonly UsageSummary Empty = new(
        TotalExecutions: 0,
        TotalDuration: TimeSpan.Zero,
        TotalInputTokens: 0,
        TotalOutputTokens: 0,
        TotalEstimatedCostUsd: 0m);
}
