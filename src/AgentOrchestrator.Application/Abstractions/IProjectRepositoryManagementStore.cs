using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Identity;
using AgentOrchestrator.Domain.Organizations;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Persistence for projects, repositories, their links, and project
/// memberships. Every method is tenant-scoped by a caller-supplied organization
/// id (or project id whose own tenant the caller asserts); reads return
/// <c>null</c> rather than throwing, mirroring the executions reads. Project
/// GET/PATCH/DELETE, repository GET/PATCH/DELETE, the project-repository link
/// (POST idempotent, DELETE/unlink idempotent, list paginated), and
/// project-assignment grant/list/revoke land on this store.
/// </summary>
public interface IProjectRepositoryManagementStore
{
    Task<Organization> GetOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    Task<Project> GetProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default);

    Task<Repository> GetRepositoryAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default);

    // Caller-scoped paginated listings (pagination.md): project listing
    // honors the caller's organization access or assigned-project
    // membership; repository listing is organization-wide and project listing
    // is one project's assigned repositories.
    Task<Page<Project>> ListProjectsAsync(
        CallerProjectAccess access,
        int limit,
        int offset,
        CancellationToken cancellationToken = default);

    Task<Page<Repository>> ListRepositoriesAsync(
        IReadOnlySet<Guid> organizationIds,
        int limit,
        int offset,
        CancellationToken cancellationToken = default);

    Task<Page<Repository>> ListProjectRepositoriesAsync(
        Guid projectId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns only the requested repositories that are linked to the project; ids that are not
    /// linked are left out.
    /// </summary>
    Task<IReadOnlyList<Repository>> GetProjectRepositoriesAsync(
        Guid projectId,
        IReadOnlyCollection<Guid> repositoryIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The Add overloads only stage new entities; they are saved through the caller's unit of work.
    /// </summary>
    void Add(Project project);
    void Add(ProjectMembership membership);
    void Add(Repository repository);

    /// <summary>Compare-and-link against the owning organization. Exactly one concurrent link succeeds; the loser reconciles to AlreadyLinked.</summary>
    Task<Result> LinkRepositoryAsync(
        Guid projectId,
        Guid repositoryId,
        CancellationToken cancellationToken = default);

    /// <summary>Scalar update (name/description). Returns <c>Result.NotFound</c> when absent for the project's tenant.</summary>
    Task<Result> UpdateProjectAsync(
        Guid projectId,
        string name,
        string? description,
        CancellationToken cancellationToken = default);

    /// <summary>Removes the project row and cascades its project-repository links. Returns <c>Result.NotFound</c> when absent for the project's tenant.</summary>
    Task<Result> DeleteProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default);

    /// <summary>Scalar update (name/cloneUrl/defaultBranch). Returns <c>Result.NotFound</c> when absent for the repository's tenant.</summary>
    Task<Result> UpdateRepositoryAsync(
        Guid repositoryId,
        string name,
        string cloneUrl,
        string defaultBranch,
        CancellationToken cancellationToken = default);

    /// <summary>Removes the repository row and cascades every project-repository link referencing it. Returns <c>Result.NotFound</c> when absent for the repository's tenant.</summary>
    Task<Result> DeleteRepositoryAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default);

    /// <summary>Removes the (projectId, repositoryId) link if present; idempotent DELETE/unlink.</summary>
    Task<Result> UnlinkRepositoryAsync(
        Guid projectId,
        Guid repositoryId,
        CancellationToken cancellationToken = default);
}
