namespace AgentOrchestrator.Domain.Executions;

/// <summary>
/// Preparing was appended as 7 instead of placed between Queued and Running, so numeric order is
/// not lifecycle order. Do not compare these statuses with &lt; or &gt;.
/// </summary>
public enum ExecutionStatus
{
    Pending = 0,
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
    Cancelled = 5,
    TimedOut = 6,
    /// <summary>
    /// Intermediate state between Queued and Running (ADR-021) — a local worker has
    /// claimed the execution and is provisioning the workspace clone. Like Queued/Running, this
    /// state does NOT exempt the execution from the deadline policy, so a worker crashing
    /// mid-provision still flips to TimedOut at the absolute deadline.
    /// </summary>
    Preparing = 7,
}
