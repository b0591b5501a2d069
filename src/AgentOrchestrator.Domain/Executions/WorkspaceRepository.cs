namespace AgentOrchestrator.Domain.Executions;

/// <summary>
/// One repository of a workspace: the revision it asks for and, once prepared, the commit it
/// resolved to.
/// </summary>
public sealed class WorkspaceRepository
{
    public required Guid RepositoryId { get; init; }
    public required RepositoryRevisionKind RequestedRevisionKind { get; init; }
    public required string RequestedRevisionValue { get; init; }
    public string? ResolvedCommitSha { get; internal set; }
}
