namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

/// <summary>
/// The outcome of a single <see cref="ToolLoopHarness.RunAsync"/> execution.
/// </summary>
public sealed record ToolLoopResult
{
    /// <summary>
    /// Required, so every instance names an outcome; the factories below each set the one that
    /// matches the fields they fill.
    /// </summary>
    public required ToolLoopOutcome Outcome { get; init; }

    /// <summary>
    /// The model's final text response. Non-null only when <see cref="Outcome"/> is
    /// <see cref="ToolLoopOutcome.Completed"/>.
    /// </summary>
    public string? FinalText { get; init; }

    /// <summary>
    /// The full conversation as it stood when the loop stopped — for any outcome, not just
    /// <see cref="ToolLoopOutcome.Completed"/>.
    /// </summary>
    public IReadOnlyList<ToolLoopMessage> Transcript { get; init; } = Array.Empty<ToolLoopMessage>();

    /// <summary>
    /// Every tool call the model issued that failed — empty when every tool call succeeded. A caller
    /// can see which tool calls failed even on a <see cref="ToolLoopOutcome.Completed"/> outcome.
    /// </summary>
    public IReadOnlyList<ToolCallFailure> FailedToolCalls { get; init; } = Array.Empty<ToolCallFailure>();

    /// <summary>
    /// The number of tool calls that failed (<see cref="FailedToolCalls"/>' count) — a convenience
    /// accessor for a caller that only needs the tally, not the named detail.
    /// </summary>
    public int FailedToolCallCount => FailedToolCalls.Count;

    /// <summary>
    /// Provider-reported input token usage, cumulative across every model round-trip this loop made
    /// before stopping; <c>null</c> when unknown.
    /// </summary>
    public int? InputTokens { get; init; }

    /// <summary>
    /// Provider-reported output token usage — see <see cref="InputTokens"/>.
    /// </summary>
    public int? OutputTokens { get; init; }

    /// <summary>
    /// Detail on a <see cref="ToolLoopOutcome.ModelError"/>; <c>null</c> for every other outcome.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// An <see cref="AgentRateLimit"/> if a <see cref="ToolLoopOutcome.ModelError"/> was a model-backend
    /// rate limit; <c>null</c> otherwise.
    /// </summary>
    public AgentRateLimit? RateLimit { get; init; }

    /// <summary>
    /// Creates a <see cref="ToolLoopOutcome.Completed"/> result, carrying any tool calls that failed
    /// along the way.
    /// </summary>
    public static ToolLoopResult Completed(
        string finalText,
        IReadOnlyList<ToolLoopMessage> transcript,
        IReadOnlyList<ToolCallFailure> failedToolCalls,
        int? inputTokens = null,
        int? outputTokens = null
    ) =>
        new()
        {
            Outcome = ToolLoopOutcome.Completed,
            FinalText = finalText,
            Transcript = transcript,
            FailedToolCalls = failedToolCalls,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
        };

    /// <summary>
    /// Leaves FinalText, ErrorMessage and RateLimit null; the mapper reports only the turn budget
    /// and any tool failures for this outcome.
    /// </summary>
    public static ToolLoopResult BudgetExceeded(
        IReadOnlyList<ToolLoopMessage> transcript,
        IReadOnlyList<ToolCallFailure> failedToolCalls,
        int? inputTokens = null,
        int? outputTokens = null
    ) =>
        new()
        {
            Outcome = ToolLoopOutcome.BudgetExceeded,
            Transcript = transcript,
            FailedToolCalls = failedToolCalls,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
        };

    /// <summary>
    /// The only factory that sets ErrorMessage and RateLimit, so a rate limit can reach the mapper
    /// only on a ModelError; when rateLimit is null the mapper reports a plain failure.
    /// </summary>
    public static ToolLoopResult ModelFailure(
        string errorMessage,
        IReadOnlyList<ToolLoopMessage> transcript,
        IReadOnlyList<ToolCallFailure> failedToolCalls,
        AgentRateLimit? rateLimit = null,
        int? inputTokens = null,
        int? outputTokens = null
    ) =>
        new()
        {
            Outcome = ToolLoopOutcome.ModelError,
            ErrorMessage = errorMessage,
            Transcript = transcript,
            FailedToolCalls = failedToolCalls,
            RateLimit = rateLimit,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
        };

    /// <summary>
    /// Takes the failed tool calls too, so the transcript and failures are kept on cancellation
    /// even though the mapper's cancelled message does not include them.
    /// </summary>
    public static ToolLoopResult Cancelled(
        IReadOnlyList<ToolLoopMessage> transcript,
        IReadOnlyList<ToolCallFailure> failedToolCalls,
        int? inputTokens = null,
        int? outputTokens = null
    ) =>
        new()
        {
            Outcome = ToolLoopOutcome.Cancelled,
            Transcript = transcript,
            FailedToolCalls = failedToolCalls,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
        };
}
