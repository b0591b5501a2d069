namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>Outcome of one invocation. The run service maps it onto an AttemptOutcome (agent vs infra vs timeout vs cancel).</summary>
public sealed record AgentResult(
    AgentCompletionStatus Status,
    string? Summary = null,
    string? Error = null,
    AgentResultArtifacts? Artifacts = null,
    AgentRateLimit? RateLimit = null,
    int? InputTokens = null,
    int? OutputTokens = null,
    string? ProviderSessionId = null)
{
    /// <summary>
    /// Only Succeeded counts; Failed, Cancelled and rate-limited results are all false.
    /// </summary>
    public bool Succeeded => Status == AgentCompletionStatus.Succeeded;

    /// <summary>
    /// Success never sets Error or RateLimit; token counts stay null unless the agent reports them.
    /// </summary>
    public static AgentResult Success(string? summary = null, AgentResultArtifacts? artifacts = null, int? inputTokens = null, int? outputTokens = null) =>
        new(AgentCompletionStatus.Succeeded, summary, Artifacts: artifacts, InputTokens: inputTokens, OutputTokens: outputTokens);

    public static AgentResult Failure(string error, int? inputTokens = null, int? outputTokens = null) =>
        new(AgentCompletionStatus.Failed, Error: error, InputTokens: inputTokens, OutputTokens: outputTokens);

    /// <summary>
    /// A rate limit is still a Failed status; callers tell it apart from an ordinary failure only
    /// by RateLimit being non-null.
    /// </summary>
    public static AgentResult RateLimited(string error, DateTimeOffset? resetAt = null, int? inputTokens = null, int? outputTokens = null) =>
        new(AgentCompletionStatus.Failed, Error: error, RateLimit: new AgentRateLimit(resetAt), InputTokens: inputTokens, OutputTokens: outputTokens);

    /// <summary>
    /// Cancelled reuses Summary for any partial-progress text, leaving Error null.
    /// </summary>
    public static AgentResult Cancelled(string? summary = null, int? inputTokens = null, int? outputTokens = null) =>
        new(AgentCompletionStatus.Cancelled, summary, InputTokens: inputTokens, OutputTokens: outputTokens);
}

/// <summary>Signal attached to an uncompleted attempt when the agent reported a quota/capacity rate limit rather than a task/system failure.</summary>
public sealed record AgentRateLimit(DateTimeOffset? ResetAt = null);

/// <summary>Artifacts the agent reported for its attempt — opaque references the orchestrator records, not local paths.</summary>
public sealed record AgentResultArtifacts(string? PullRequestUrl = null)
{
    /// <summary>
    /// Empty means no pull request link was reported at all; an empty string still counts as
    /// present.
    /// </summary>
    public bool IsEmpty => PullRequestUrl is null;
}
