namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

/// <summary>
/// A model's request to run one named tool with the arguments it chose.
///
/// <para>
/// Deliberately not a <see cref="ToolLoopMessage"/>.
/// </para>
/// </summary>
public sealed record ToolCallRequest(string ToolCallId, string ToolName, string ArgumentsJson);
