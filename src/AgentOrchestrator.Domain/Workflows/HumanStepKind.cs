namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// What a paused workflow step needs from a human (ADR-008 §10, RFC-005 §3.2).
/// Values stay in declaration order — never reorder, only append.
/// </summary>
public enum HumanStepKind
{
    /// <summary>
    /// Does the run happen?
    /// </summary>
    Approval = 0,

    /// <summary>
    /// What is the value of X?
    /// </summary>
    Input = 1,

    /// <summary>
    /// Look over the result before the run continues.
    /// </summary>
    Review = 2,
}
