namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

/// <summary>
/// One entry in the agent's tool-call transcript: the initial task, an assistant turn
/// (possibly including tool-call requests), or the result of a tool call.
/// </summary>
public abstract record ToolLoopMessage;

/// <summary>
/// Always the first transcript entry, holding the task description.
/// </summary>
public sealed record UserTaskMessage(string Text) : ToolLoopMessage;

public sealed record AssistantTurnMessage(
    string Text,
    IReadOnlyList<ToolCallRequest> ToolCalls) : ToolLoopMessage;
