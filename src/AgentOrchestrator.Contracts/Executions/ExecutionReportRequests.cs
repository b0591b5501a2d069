/*
 * Immutable request payloads for reporting an execution's outcome, where every field except Reason
 * is optional and defaults to null or false.
 */
namespace AgentOrchestrator.Contracts.Executions;

public sealed record ExecutionReportResultRequest(
    string? Summary = null,
    string? PullRequestUrl = null,
    int? InputTokens = null,
    int? OutputTokens = null,
    string? ProviderSessionId = null);

/// <summary>
/// Nothing in this record ties RateLimitResetAt to RateLimited; either can be set without the
/// other.
/// </summary>
public sealed record ExecutionReportReasonRequest(
    string Reason,
    bool RateLimited = false,
    DateTimeOffset? RateLimitResetAt = null,
    string? Summary = null,
    string? PullRequestUrl = null,
    int? InputTokens = null,
    int? OutputTokens = null,
    string? ProviderSessionId = null);
