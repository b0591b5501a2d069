/*
 * Holds an execution's optional summary and pull-request artifact, and Create turns blank inputs
 * into nulls.
 */
namespace AgentOrchestrator.Domain.Executions;

public sealed record ExecutionResultSnapshot(
    string? Summary,
    ExecutionResultArtifacts? Artifacts)
{
    public static ExecutionResultSnapshot? Create(string? summary, string? pullRequestUrl)
    {
        var normalizedSummary = string.IsNullOrWhiteSpace(summary) ? null : summary;
        var artifacts = string.IsNullOrWhiteSpace(pullRequestUrl)
            ? null
            : new ExecutionResultArtifacts(pullRequestUrl);

        // Both blank yields null rather than an empty snapshot, for example ("  ", null).
        return normalizedSummary is null && artifacts is null
            ? null
            : new ExecutionResultSnapshot(normalizedSummary, artifacts);
    }
}
