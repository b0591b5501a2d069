using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Raw-data reads behind organization-scoped authorization. No method throws
/// for a missing/unauthenticated/unknown subject - they return null/false/empty
/// and the caller maps that to Unauthorized/Forbidden.
/// </summary>
public interface IOrganizationAuthorizationStore
{
    /// <summary>
    /// Null means the caller has no role in the organization.
    /// </summary>
    Task<OrganizationRole?> GetCallerRoleAsync(
        ICallerContext caller,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// An empty set means the caller belongs to no organization; it is used as the filter for
    /// listings.
    /// </summary>
    Task<IReadOnlySet<Guid>> ListOrganizationIdsForCallerAsync(
        ICallerContext caller,
        CancellationToken cancellationToken = default);

    // Resolve the owning Organization for each resource-id route parameter.
    // Returns null for an unknown id so the handler treats it as not-found
    // rather than 403-ing on an unknown owner.
    Task<Guid?> GetOrganizationIdAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These resolvers map a child id to its owning organization so the role check runs against the
    /// right tenant.
    /// </summary>
    Task<Guid?> GetOrganizationIdForAgentResourceAsync(
        Guid resourceId,
        CancellationToken cancellationToken = default);

    Task<Guid?> GetOrganizationIdForRepositoryAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Per-project authorization reads (design §3.4). The caller resolves
    /// the owning Project from the resource id, THEN
    /// <see cref="GetProjectAccessAsync"/> answers whether the caller's
    /// organization membership grants access to that project, or access is
    /// limited to assigned projects.
    /// </summary>
    Task<OwnedProjectRef?> GetProjectRefForProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The GetProjectRefFor lookups resolve the owning project of each resource kind; null means
    /// not found.
    /// </summary>
    Task<OwnedProjectRef?> GetProjectRefForTaskAsync(
        Guid taskId,
        CancellationToken cancellationToken = default);

    Task<OwnedProjectRef?> GetProjectRefForExecutionAsync(
        Guid executionId,
        CancellationToken cancellationToken = default);

    Task<OwnedProjectRef?> GetProjectRefForWorkflowAsync(
        Guid workflowId,
        CancellationToken cancellationToken = default);

    Task<OwnedProjectRef?> GetProjectRefForTaskTemplateAsync(
        Guid templateId,
        CancellationToken cancellationToken = default);

    Task<OwnedProjectRef?> GetProjectRefForInteractionAsync(
        Guid interactionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Access is computed once per caller and fed to ListProjectsAsync.
    /// </summary>
    Task<CallerProjectAccess> GetProjectAccessAsync(
        ICallerContext caller,
        CancellationToken cancellationToken = default);
}
