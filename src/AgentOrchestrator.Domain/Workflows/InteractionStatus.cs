namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// Lifecycle of a human interaction a workflow step is waiting on.
/// </summary>
public enum InteractionStatus
{
    /// <summary>
    /// Pending is the only non-terminal status.
    /// </summary>
    Pending = 0,
    Answered = 1,
    Expired = 2,
    Cancelled = 3,
}
