using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Executions;

/// <summary>
/// The logical workspace of one execution: the repositories it binds and how far its preparation
/// got. Requested → Preparing → Ready or Failed → Disposed.
/// </summary>
public sealed class Workspace : Entity
{
    /// <summary>
    /// Changed only through AddRepository and ResolveRepository. Outside code sees it read-only.
    /// </summary>
    private readonly List<WorkspaceRepository> _repositories = [];

    /// <summary>
    /// Private, so instances come only from Create or Register, always with a non-empty execution
    /// id and status Requested.
    /// </summary>
    private Workspace()
    {
    }

    public Guid ExecutionId { get; private set; }
    public WorkspaceStatus Status { get; private set; }
    public string? FailureReason { get; private set; }
    public IReadOnlyList<WorkspaceRepository> Repositories => _repositories;

    public static Workspace Create(Guid executionId)
    {
        // An empty id is a caller error and throws, while state refusals below return failures.
        if (executionId == Guid.Empty) throw new ArgumentException("ExecutionId is required.", nameof(executionId));

        return new Workspace { ExecutionId = executionId, Status = WorkspaceStatus.Requested };
    }

    /// <summary>
    /// Creates a workspace with a caller-assigned id, such as one rebuilt from a claim.
    /// </summary>
    public static Workspace Register(Guid id, Guid executionId)
    {
        if (id == Guid.Empty) throw new ArgumentException("Workspace id is required.", nameof(id));

        // Create runs first, so the execution id is checked before the caller's id replaces the
        // generated one.
        var workspace = Create(executionId);
        workspace.Id = id;
        return workspace;
    }

    public Result AddRepository(Guid repositoryId, RepositoryRevision revision)
    {
        ArgumentNullException.ThrowIfNull(revision);

        if (repositoryId == Guid.Empty)
        {
            return Result.Failure(DomainError.Validation("RepositoryId is required."));
        }

        // The repository set is fixed once preparation starts.
        if (Status != WorkspaceStatus.Requested)
        {
            return Result.Failure(DomainError.Conflict($"Cannot add a repository to a workspace in status '{Status}'."));
        }

        // Each repository may appear only once. A second add is refused, not merged.
        if (_repositories.Any(x => x.RepositoryId == repositoryId))
        {
            return Result.Failure(DomainError.Conflict($"Repository '{repositoryId}' is already in the workspace."));
        }

        _repositories.Add(new WorkspaceRepository
        {
            RepositoryId = repositoryId,
            RequestedRevisionKind = revision.Kind,
            RequestedRevisionValue = revision.Value
        });
        return Result.Success();
    }

    public Result MarkPreparing()
    {
        if (Status != WorkspaceStatus.Requested)
        {
            return Result.Failure(DomainError.Conflict($"Cannot prepare workspace in status '{Status}'."));
        }

        Status = WorkspaceStatus.Preparing;
        return Result.Success();
    }

    public Result ResolveRepository(Guid repositoryId, string commitSha)
    {
        // Only emptiness is checked, not the format of the SHA.
        if (string.IsNullOrWhiteSpace(commitSha))
        {
            return Result.Failure(DomainError.Validation("Commit SHA is required."));
        }

        // Resolution is allowed before MarkPreparing as well as during preparation.
        if (Status is not (WorkspaceStatus.Requested or WorkspaceStatus.Preparing))
        {
            return Result.Failure(DomainError.Conflict($"Cannot resolve a repository of a workspace in status '{Status}'."));
        }

        var entry = _repositories.FirstOrDefault(x => x.RepositoryId == repositoryId);
        if (entry is null)
        {
            return Result.Failure(DomainError.NotFound(nameof(WorkspaceRepository), repositoryId));
        }

        // Resolving the same repository again overwrites the earlier commit.
        entry.ResolvedCommitSha = commitSha;
        return Result.Success();
    }

    /// <summary>
    /// Ready only once every repository resolved to a commit.
    /// </summary>
    public Result MarkReady()
    {
        // Ready may follow Requested directly, skipping Preparing.
        if (Status is not (WorkspaceStatus.Requested or WorkspaceStatus.Preparing))
        {
            return Result.Failure(DomainError.Conflict($"Cannot mark workspace ready in status '{Status}'."));
        }

        // With no repositories this check passes, so an empty workspace can be marked ready.
        if (_repositories.Any(x => x.ResolvedCommitSha is null))
        {
            return Result.Failure(DomainError.Conflict("Every workspace repository must resolve to a commit first."));
        }

        Status = WorkspaceStatus.Ready;
        return Result.Success();
    }

    public Result MarkFailed(string? reason)
    {
        if (Status is not (WorkspaceStatus.Requested or WorkspaceStatus.Preparing))
        {
            return Result.Failure(DomainError.Conflict($"Cannot fail workspace in status '{Status}'."));
        }

        Status = WorkspaceStatus.Failed;
        // The reason may be null.
        FailureReason = reason;
        return Result.Success();
    }

    public Result MarkDisposed()
    {
        // Disposal is allowed only after Ready or Failed. Disposed is final, since no method
        // leaves it.
        if (Status is not (WorkspaceStatus.Ready or WorkspaceStatus.Failed))
        {
            return Result.Failure(DomainError.Conflict($"Cannot dispose workspace in status '{Status}'."));
        }

        Status = WorkspaceStatus.Disposed;
        return Result.Success();
    }
}
