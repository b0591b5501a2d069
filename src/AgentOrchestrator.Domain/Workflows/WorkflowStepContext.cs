using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>The inbound context a step visit receives from its predecessor.</summary>
/// <remarks>
///     Oversized values are truncated by this value type on a valid UTF-16 boundary,
///     setting <see cref="Truncated" /> for inspectability.
/// </remarks>
public sealed record WorkflowStepContext(
    Guid PredecessorWorkflowStepId,
    Guid PredecessorWorkflowStepRunId,
    WorkflowOutcome PredecessorOutcome,
    string? Summary,
    ExecutionResultArtifacts Artifacts,
    bool Truncated)
{
    /// <summary>
    /// Lengths are counted in UTF-16 code units, not bytes.
    /// </summary>
    public const int MaxSummaryLength = 8_192;
    public const int MaxArtifactUrlLength = 2_048;

    /// <summary>
    ///     Builds a context from a predecessor's finalized snapshot, truncating each
    ///     oversized value on a valid UTF-16 boundary and recording the fact in
    ///     <see cref="Truncated" />.
    /// </summary>
    public static WorkflowStepContext Create(
        Guid predecessorWorkflowStepId,
        Guid predecessorWorkflowStepRunId,
        WorkflowOutcome predecessorOutcome,
        ExecutionResultSnapshot? predecessorSnapshot)
    {
        // Shared by both checks, so one oversized value is enough to mark the whole context
        // truncated.
        var truncated = false;

        var summary = predecessorSnapshot?.Summary;
        if (summary is not null && summary.Length > MaxSummaryLength)
        {
            // Truncation avoids splitting a surrogate pair, so the result may be one unit shorter
            // than the cap.
            summary = SurrogateSafeText.Truncate(summary, MaxSummaryLength);
            truncated = true;
        }

        var artifacts = predecessorSnapshot?.Artifacts;
        var pullRequestUrl = artifacts?.PullRequestUrl;
        if (pullRequestUrl is not null && pullRequestUrl.Length > MaxArtifactUrlLength)
        {
            // The artifacts are rebuilt with only the truncated URL.
            artifacts = new ExecutionResultArtifacts(
                SurrogateSafeText.Truncate(pullRequestUrl, MaxArtifactUrlLength));
            truncated = true;
        }

        return new WorkflowStepContext(
            predecessorWorkflowStepId,
            predecessorWorkflowStepRunId,
            predecessorOutcome,
            summary,
            artifacts!,
            truncated);
    }
}
