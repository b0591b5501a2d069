namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;


/// <summary>
/// Lifts a <see cref="ToolLoopResult"/> — a model's full multi-turn exchange, with rich metadata
/// (transcript, tool-call failures, outcome enum) — onto the <see cref="AgentResult"/> contract, so a
/// tool-loop execution can flow through the same orchestrator machinery as every other agent.
/// </summary>
public static class ToolLoopOutcomeMapper
{
    // Caps how many distinct tool-failure descriptions a single summary string carries — a long-running tool loop can accumulate
    // many failures (every tool error already lives in the transcript regardless, this is only the at-a-glance summary).
    private const int MaxNamedFailures = 3;

    // Caps any one failure's reason string's length — tool results are model/tool-authored and can legitimately be arbitrarily large.
    private const int MaxReasonChars = 200;

    /// <summary>
    /// Maps <paramref name="result"/>'s outcome onto <see cref="AgentResult"/>, passing both token
    /// totals through verbatim.
    ///
    /// <para>
    /// <see cref="ToolLoopOutcome.Completed"/> becomes a success; any tool calls that failed along the
    /// way are surfaced in the result's summary text, so a partially-degraded success isn't
    /// indistinguishable from a clean one.
    /// </para>
    ///
    /// <para>
    /// <see cref="ToolLoopOutcome.Cancelled"/> becomes <see cref="AgentResult.Cancelled"/>.
    /// </para>
    /// <para>
    /// <see cref="ToolLoopOutcome.BudgetExceeded"/> becomes <see cref="AgentResult.Failure"/>.
    /// <see cref="ToolLoopOutcome.ModelError"/> becomes <see cref="AgentResult.RateLimited"/> (carrying
    /// <see cref="ToolLoopResult.RateLimit"/>'s reset timestamp through) whenever a rate limit is
    /// present, or <see cref="AgentResult.Failure"/> otherwise.
    /// </para>
    /// </summary>
    public static AgentResult Map(ToolLoopResult result)
    {
        // A null result is rejected up front, since every branch below reads its members.
        ArgumentNullException.ThrowIfNull(result);

        // Token totals pass through unchanged on every branch, including the fallback for an
        // outcome this switch does not name.
        return result.Outcome switch
        {
            ToolLoopOutcome.Completed => AgentResult.Success(
                SummarizeCompleted(result),
                BuildArtifacts(result),
                result.InputTokens,
                result.OutputTokens
            ),
            ToolLoopOutcome.Cancelled => AgentResult.Cancelled(
                "Tool loop execution cancelled.",
                result.InputTokens,
                result.OutputTokens
            ),
            ToolLoopOutcome.BudgetExceeded => AgentResult.Failure(
                "Tool loop exceeded the maximum turn budget without completing"
                    + (
                        result.FailedToolCalls.Count > 0
                            ? $" ({DescribeFailures(result.FailedToolCalls)})."
                            : "."
                    ),
                result.InputTokens,
                result.OutputTokens
            ),
            ToolLoopOutcome.ModelError => result.RateLimit is { } rateLimit
                ? AgentResult.RateLimited(
                    $"Tool loop model backend failed: {result.ErrorMessage}",
                    rateLimit.ResetAt,
                    result.InputTokens,
                    result.OutputTokens
                )
                : AgentResult.Failure(
                    $"Tool loop model backend failed: {result.ErrorMessage}",
                    result.InputTokens,
                    result.OutputTokens
                ),
            _ => AgentResult.Failure(
                $"Unrecognized tool loop outcome: {result.Outcome}.",
                result.InputTokens,
                result.OutputTokens
            ),
        };
    }

    /// <summary>
    /// FinalText is nullable on the record; this relies on Completed results always carrying it,
    /// which the Completed factory sets.
    /// </summary>
    private static string SummarizeCompleted(ToolLoopResult result)
    {
        // An empty failure list returns the final text untouched, so a clean success carries no
        // trailing parenthetical.
        if (result.FailedToolCalls.Count <= 0)
        {
            return result.FinalText;
        }

        return $"{result.FinalText}\n({DescribeFailures(result.FailedToolCalls)}.)";
    }

    private static string DescribeFailures(IReadOnlyList<ToolCallFailure> failures)
    {
        // The count and label cover every failure, while only the first MaxNamedFailures are
        // spelled out; with 5 failures this reads "5 tool calls failed: a; b; c; and 2 more".
        var label = failures.Count == 1 ? "tool call" : "tool calls";
        var named = failures.Take(MaxNamedFailures).Select(DescribeFailure);
        var joined = string.Join("; ", named);
        // Zero or negative when there are MaxNamedFailures or fewer failures, which selects the
        // form without the "and N more" tail.
        var remaining = failures.Count - MaxNamedFailures;

        return remaining > 0
            ? $"{failures.Count} {label} failed: {joined}; and {remaining} more"
            : $"{failures.Count} {label} failed: {joined}";
    }

    private static string DescribeFailure(ToolCallFailure failure)
    {
        // Tool-result content is model/tool-authored bytes and can legitimately be arbitrarily large —
        // collapse whitespace runs and cap the length so one enormous failure reason can't balloon the
        // whole summary string.
        var cleaned = string.Join(
            ' ',
            failure.Reason.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
        );

        // The cap applies after whitespace is collapsed, so a 250-character cleaned reason keeps
        // its first 200 characters plus "...".
        if (cleaned.Length > MaxReasonChars)
        {
            cleaned = $"{cleaned.AsSpan(0, MaxReasonChars)}...";
        }

        return $"{failure.ToolName} — {cleaned}";
    }

    /// <summary>
    /// Artifacts are null unless a pull request URL can be pulled from the final text.
    /// </summary>
    private static AgentResultArtifacts? BuildArtifacts(ToolLoopResult result)
    {
        var prUrl = PullRequestUrlExtractor.TryExtract(result.FinalText);

        return prUrl is null ? null : new AgentResultArtifacts(prUrl);
    }
}
