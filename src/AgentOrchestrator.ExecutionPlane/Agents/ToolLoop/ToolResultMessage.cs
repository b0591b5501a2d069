namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>
/// The fact that a tool result came back, fed into the conversation so the model can react to it on
/// the next turn.
/// </summary>
public sealed record ToolResultMessage(
    string ToolCallId,
    string ToolName,
    ToolExecutionResult Result
) : ToolLoopMessage;
