using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// One (organization, project) pairing that the caller owns.
/// </summary>
public sealed record OwnedProjectRef(Guid OrganizationId, Guid ProjectId);

/// <summary>
/// Complete project capability snapshot resolved for one caller. An empty permitted-project
/// set grants no admin scope; it does not mean "all projects".
/// </summary>
public sealed record CallerProjectAccess(
    IReadOnlySet<Guid> UnrestrictedOrganizationIds,
    IReadOnlySet<Guid> MemberOrganizationIds,
    IReadOnlySet<Guid> PermittedProjectIds)
{
    /// <summary>
    /// Unrestricted organizations grant every project. Members also need the project in
    /// PermittedProjectIds, which is not keyed by organization, so the project id alone decides.
    /// </summary>
    public bool CanAccessProject(Guid organizationId, Guid projectId)
    {
        return UnrestrictedOrganizationIds.Contains(organizationId)
            || (MemberOrganizationIds.Contains(organizationId)
                && PermittedProjectIds.Contains(projectId));
    }

    /// <summary>
    /// Shared empty instance that grants access to nothing; every check returns false.
    /// </summary>
    public static CallerProjectAccess None { get; } = new(
        new HashSet<Guid>(),
        new HashSet<Guid>(),
        new HashSet<Guid>());
}
