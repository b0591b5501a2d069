namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>
/// Configures one <see cref="ToolLoopHarness.RunAsync"/> execution.
/// </summary>
public sealed class ToolLoopOptions
{
    /// <summary>
    /// The default value of <see cref="MaxTurns"/>.
    /// </summary>
    public const int DefaultMaxTurns = 50;

    /// <summary>
    /// The maximum number of model round-trips the loop performs before giving up with
    /// <see cref="ToolLoopOutcome.BudgetExceeded"/>. Defaults to <see cref="DefaultMaxTurns"/>.
    /// </summary>
    public int MaxTurns { get; init; } = DefaultMaxTurns;
}
