/*
 * Answers every tenant and ownership question with absence. That means no role for any caller, an
 * empty set of organization ids, null for each organization or project lookup, and
 * CallerProjectAccess.None for project access. No input, including the caller, affects any answer,
 * and cancellation tokens are ignored.
 */
using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Default organization authorization store that treats tenant authorization as
/// unavailable rather than assuming a development identity.
/// </summary>
public sealed class NullOrganizationAuthorizationStore : IOrganizationAuthorizationStore
{
    public Task<OrganizationRole?> GetCallerRoleAsync(
        ICallerContext caller,
        Guid organizationId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OrganizationRole?>(null);

    /// <summary>
    /// A new empty HashSet is built on each call rather than reusing one instance.
    /// </summary>
    public Task<IReadOnlySet<Guid>> ListOrganizationIdsForCallerAsync(
        ICallerContext caller,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlySet<Guid>>(new HashSet<Guid>());

    /// <summary>
    /// The organization id passed in is not echoed back; the result is null, so even that id comes
    /// back as unknown.
    /// </summary>
    public Task<Guid?> GetOrganizationIdAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<Guid?>(null);

    public Task<Guid?> GetOrganizationIdForAgentResourceAsync(
        Guid resourceId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<Guid?>(null);

    public Task<Guid?> GetOrganizationIdForRepositoryAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<Guid?>(null);

    /// <summary>
    /// Each project-ref lookup from here on, keyed by project, task, execution, workflow, template
    /// or interaction, returns null in the same way.
    /// </summary>
    public Task<OwnedProjectRef?> GetProjectRefForProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OwnedProjectRef?>(null);

    public Task<OwnedProjectRef?> GetProjectRefForTaskAsync(
        Guid taskId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OwnedProjectRef?>(null);

    public Task<OwnedProjectRef?> GetProjectRefForExecutionAsync(
        Guid executionId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OwnedProjectRef?>(null);

    public Task<OwnedProjectRef?> GetProjectRefForWorkflowAsync(
        Guid workflowId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OwnedProjectRef?>(null);

    public Task<OwnedProjectRef?> GetProjectRefForTaskTemplateAsync(
        Guid templateId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OwnedProjectRef?>(null);

    public Task<OwnedProjectRef?> GetProjectRefForInteractionAsync(
        Guid interactionId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<OwnedProjectRef?>(null);

    /// <summary>
    /// Unlike the other methods, this returns a non-null value, CallerProjectAccess.None, rather
    /// than null.
    /// </summary>
    public Task<CallerProjectAccess> GetProjectAccessAsync(
        ICallerContext caller,
        CancellationToken cancellationToken = default)
        => Task.FromResult(CallerProjectAccess.None);
}
