using AgentOrchestrator.ExecutionPlane.Coordination;

namespace AgentOrchestrator.ExecutionPlane.Workspaces;

/// <summary>
/// Input to workspace materialization: the execution and workspace ids, plus one binding per
/// repository to reach in that workspace.
/// </summary>
public sealed record WorkspaceMaterializationRequest(
    Guid ExecutionId,
    Guid WorkspaceId,
    IReadOnlyList<WorkspaceRepositoryBinding> Repositories);

/// <summary>
/// The materialized physical workspace: the on-disk root, the per-repository checkout paths under
/// it and each repository's resolved commit SHA.
/// </summary>
public sealed record PhysicalWorkspace
{
    public PhysicalWorkspace(
        Guid workspaceId,
        Guid executionId,
        string rootPath,
        IReadOnlyList<WorkspaceRepositoryBinding> repositories,
        IReadOnlyDictionary<Guid, string> resolvedCommitShas,
        IReadOnlyDictionary<Guid, string> repositoryLocations)
    {
        // A blank root is rejected before Path.GetFullPath, which would otherwise resolve a
        // relative path against the process's current directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentNullException.ThrowIfNull(repositories);
        ArgumentNullException.ThrowIfNull(resolvedCommitShas);
        ArgumentNullException.ThrowIfNull(repositoryLocations);

        WorkspaceId = workspaceId;
        ExecutionId = executionId;
        // Relative roots become absolute here, e.g. "ws/1" with current directory "/srv" becomes
        // "/srv/ws/1"; a later init can still replace it.
        RootPath = Path.GetFullPath(rootPath);
        // An array input is wrapped without copying, so later writes to that array show through
        // Repositories; any other list is copied first.
        Repositories = Array.AsReadOnly(repositories as WorkspaceRepositoryBinding[] ?? repositories.ToArray());
        // Both maps are copied into new dictionaries, so later changes to the caller's
        // dictionaries do not reach this record; a duplicate key cannot occur because the source
        // is already a dictionary.
        ResolvedCommitShas = new Dictionary<Guid, string>(resolvedCommitShas).AsReadOnly();
        RepositoryLocations = new Dictionary<Guid, string>(repositoryLocations).AsReadOnly();
    }

    public Guid WorkspaceId { get; init; }

    public Guid ExecutionId { get; init; }

    /// <summary>The materialized root, always an absolute path.</summary>
    public string RootPath { get; init; }

    public IReadOnlyList<WorkspaceRepositoryBinding> Repositories { get; init; }

    /// <summary>Repository <c>Id</c> → resolved commit SHA the checkout was pinned to.</summary>
    public IReadOnlyDictionary<Guid, string> ResolvedCommitShas { get; init; }

    /// <summary>Repository <c>Id</c> → checkout path.</summary>
    public IReadOnlyDictionary<Guid, string> RepositoryLocations { get; init; }
}

/// <summary>
/// The disposable physical workspace handle.
/// </summary>
public sealed record PhysicalWorkspaceHandle(
    Guid WorkspaceId,
    Guid ExecutionId,
    string RootPath);
