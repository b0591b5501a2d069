namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

/// <summary>
/// One turn's response from an <see cref="IToolLoopModelBackend"/>: either the model wants to call
/// tools (non-empty <see cref="ToolCalls"/>) or it is done and <see cref="AssistantText"/> is its final answer.
/// </summary>
public sealed record ModelTurnResponse(
    string AssistantText,
    IReadOnlyList<ToolCallRequest> ToolCalls,
    int? InputTokens = null,
    int? OutputTokens = null)
{
    /// <summary>
    /// An empty tool-call list is what marks a turn as final, so this is the only way to end the
    /// loop with an answer.
    /// </summary>
    public static ModelTurnResponse Done(string assistantText, int? inputTokens = null, int? outputTokens = null)
        => new(assistantText, [], inputTokens, outputTokens);

    /// <summary>
    /// With an empty list this behaves exactly like Done; the harness checks the count, not which
    /// factory was used.
    /// </summary>
    public static ModelTurnResponse WithToolCalls(
        string assistantText,
        IReadOnlyList<ToolCallRequest> toolCalls,
        int? inputTokens = null,
        int? outputTokens = null)
        => new(assistantText, toolCalls, inputTokens, outputTokens);
}
