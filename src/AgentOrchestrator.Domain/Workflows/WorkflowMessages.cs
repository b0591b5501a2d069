namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// Terminal outcome for a workflow run (RFC-005 §3.1, §4.5).
/// </summary>
public enum WorkflowOutcome
{
    /// <summary>
    /// Same member names as WorkflowRunStatus terminal states, but different numeric values. Map
    /// between them by name, never by casting the number.
    /// </summary>
    Succeeded = 0,
    Failed = 1,
    Cancelled = 2,
    TimedOut = 3,
    FailedRetryableWithBackoff = 4,
}

/// <summary>
/// Canonical transition reason constants carried on lifecycle messages (ADR-008 §14.1/§17).
/// </summary>
public static class WorkflowTransitionReasons
{
    /// <summary>
    /// These strings are carried on messages, so renaming a constant's value breaks consumers that
    /// match on it.
    /// </summary>
    public const string IterationLimitExceeded = "iteration_limit_exceeded";
    // ADR-069 §4: DESCRIPTIVE, not a fourth cap. The bounds live in the credit engine; this names
    // what just happened, so an operator reads "credits exhausted" rather than a generic parent
    // cancellation or the iteration-bound wording, which is wrong in both directions here.
    public const string WorkflowStepBudgetExceeded = "workflow_step_budget_exceeded";
}
