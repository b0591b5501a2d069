namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

/// <summary>
/// A tool call that failed — see <see cref="ToolLoopResult.FailedToolCalls"/>.
/// </summary>
public sealed record ToolCallFailure(string ToolName, string Reason);
