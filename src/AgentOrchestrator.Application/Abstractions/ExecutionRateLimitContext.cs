namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Scoped hand-over of the rate limit the agent reported: the coordinator writes it with the outcome,
/// and the unit of work in the same scope reads it when reporting.
/// </summary>
public sealed class ExecutionRateLimitContext
{
    public ReportedRateLimit? RateLimit { get; set; }
}
