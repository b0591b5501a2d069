namespace AgentOrchestrator.Domain.Executions;

/// <summary>
/// PullRequestUrl is nullable, so consumers must handle its absence.
/// </summary>
public sealed record ExecutionResultArtifacts(string? PullRequestUrl);
