namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Scoped hand-over of the token usage the agent reported, from the coordinator to the unit of work.
/// </summary>
public sealed class ExecutionUsageContext
{
    public ReportedUsage? Usage { get; set; }
}
