namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// Run-lifecycle only — Plane lifecycles stay on <c>WorkflowLifecycleRef</c>
/// and never overload this enum (ADR-034 §8, RFC 005 §3.2).
/// </summary>
public enum WorkflowRunStatus
{
    /// <summary>
    /// Cancelling was appended as 5, so numeric order is not lifecycle order.
    /// </summary>
    Running = 0,
    Succeeded = 1,
    Failed = 2,
    Cancelled = 3,
    TimedOut = 4,

    /// <summary>
    /// A cancellation was applied to the run row but at least one step was still blocked on
    /// an execution or human wait, so the terminal <see cref="Cancelled"/> outcome must wait
    /// until the executor reaps those steps. Distinct from RFC pass 4 (<c>cancel_signal_matches_nothing</c>),
    /// where no step waits were open and the run transitions straight to <c>Cancelled</c>.
    /// </summary>
    Cancelling = 5,
}
