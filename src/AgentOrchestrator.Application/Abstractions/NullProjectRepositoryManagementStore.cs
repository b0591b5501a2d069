/*
 * Serves project and repository management with no backing data. Every lookup returns null, and
 * every listing returns an empty page or list, whatever access, organization set, project id or
 * paging arguments are passed. Adds throw, while updates, deletes and link changes return a
 * NotFound failure built from the entity name and id, which fits the lookups finding nothing.
 * Cancellation tokens are ignored throughout.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Identity;
using AgentOrchestrator.Domain.Organizations;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured Project/Repository persistence.
/// Write operations fail rather than silently discarding.
/// </summary>
public sealed class NullProjectRepositoryManagementStore : IProjectRepositoryManagementStore
{
    public Task<Organization?> GetOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default)
        => Task.FromResult<Organization?>(null);

    public Task<Project?> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Task.FromResult<Project?>(null);

    public Task<Repository?> GetRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default)
        => Task.FromResult<Repository?>(null);

    /// <summary>
    /// The access argument is not inspected; any value, including None, yields the same empty page.
    /// </summary>
    public Task<Page<Project>> ListProjectsAsync(CallerProjectAccess access, int limit, int offset, CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<Project>(Array.Empty<Project>(), 0));

    public Task<Page<Repository>> ListRepositoriesAsync(IReadOnlySet<Guid> organizationIds, int limit, int offset, CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<Repository>(Array.Empty<Repository>(), 0));

    public Task<Page<Repository>> ListProjectRepositoriesAsync(Guid projectId, int limit, int offset, CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<Repository>(Array.Empty<Repository>(), 0));

    /// <summary>
    /// The requested repository ids are not matched against anything, so a non-empty id collection
    /// still yields an empty list.
    /// </summary>
    public Task<IReadOnlyList<Repository>> GetProjectRepositoriesAsync(
        Guid projectId,
        IReadOnlyCollection<Guid> repositoryIds,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<Repository>>(Array.Empty<Repository>());

    /// <summary>
    /// The Add overloads return void, so they refuse by throwing NotSupportedException directly at
    /// the call site. The Task-returning writes below differ: they complete with a failure Result
    /// that the caller must inspect.
    /// </summary>
    public void Add(Project project) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(Repository repository) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(ProjectMembership membership) => throw new NotSupportedException("Persistence is not configured.");

    /// <summary>
    /// Linking reports the project as missing, naming projectId; the repository id is neither
    /// checked nor mentioned in the error.
    /// </summary>
    public Task<Result> LinkRepositoryAsync(Guid projectId, Guid repositoryId, CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(DomainError.NotFound("Project", projectId)));

    public Task<Result> UpdateProjectAsync(
        Guid projectId,
        string name,
        string? description,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(DomainError.NotFound("Project", projectId)));

    public Task<Result> DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(DomainError.NotFound("Project", projectId)));

    public Task<Result> UpdateRepositoryAsync(
        Guid repositoryId,
        string name,
        string cloneUrl,
        string defaultBranch,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(DomainError.NotFound("Repository", repositoryId)));

    public Task<Result> DeleteRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(DomainError.NotFound("Repository", repositoryId)));

    /// <summary>
    /// Unlinking follows the same rule as linking: the failure names the project, so unlinking (p,
    /// r) yields NotFound for "Project" with id p.
    /// </summary>
    public Task<Result> UnlinkRepositoryAsync(Guid projectId, Guid repositoryId, CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(DomainError.NotFound("Project", projectId)));
}
