using System.Text.RegularExpressions;

namespace AgentOrchestrator.ExecutionPlane.Agents;

public sealed record AgentProgressNotification(Guid ExecutionId, string Message, DateTimeOffset Timestamp);

public sealed record AgentCompletedNotification(
    Guid ExecutionId,
    AgentCompletionStatus Status,
    string? Summary,
    DateTimeOffset Timestamp);

/// <summary>
/// No-op observer for runs with no listener; the private constructor makes Instance the only copy,
/// so callers can share it.
/// </summary>
public sealed class NullAgentObserver : IAgentObserver
{
    public static NullAgentObserver Instance { get; } = new();

    private NullAgentObserver() { }

    public Task OnStartedAsync(AgentStartedNotification notification, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task OnMessageAsync(AgentMessageNotification notification, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task OnProgressAsync(AgentProgressNotification notification, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task OnCompletedAsync(AgentCompletedNotification notification, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

/// <summary>
/// Extracts a GitHub pull-request URL from raw agent text (CLI stdout or assistant text) so that
/// downstream consumers do not have to parse text.
/// </summary>
public static partial class PullRequestUrlExtractor
{
    /// <summary>
    /// Matches only the https form on github.com, with owner and repository made of word
    /// characters, dots or hyphens, and a numeric pull number.
    /// </summary>
    [GeneratedRegex(@"https://github\.com/[\w.-]+/[\w.-]+/pull/\d+")]
    private static partial Regex GitHubPullRequestUrlPattern();

    public static string? TryExtract(string? text)
    {
        // Null, empty or whitespace-only text yields null without running the regex.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Only the first match is returned; later pull-request links in the same text are ignored.
        var match = GitHubPullRequestUrlPattern().Match(text);
        return match.Success ? match.Value : null;
    }
}
