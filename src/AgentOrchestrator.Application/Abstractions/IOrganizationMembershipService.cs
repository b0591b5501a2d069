using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Organization-membership lifecycle (grant / role-change / remove) and the
/// member listing, paginated per the pagination standard. Every empty list
/// read — a genuine zero-member result AND every denied read — returns an empty
/// Page rather than throwing, so the endpoint layer yields a 200-empty response.
/// The single-row read methods still never throw for a missing/unknown id
/// and return null instead.
/// </summary>
public interface IOrganizationMembershipService
{
    Task<OrganizationMembership?> GetAsync(
        Guid membershipId,
        CancellationToken cancellationToken = default);

    Task<OrganizationMembership?> FindByUserAsync(
        Guid organizationId,
        Guid userId,
        CancellationToken cancellationToken = default);

    Task<Page<OrganizationMembershipDetail>> ListAsync(
        Guid organizationId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A failed Result covers rejected grants, such as a user who is already a member.
    /// </summary>
    Task<Result<OrganizationMembership>> AddAsync(
        Guid organizationId,
        Guid userId,
        OrganizationRole role,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A role change is keyed by membership id, not by organization and user.
    /// </summary>
    Task<Result> ChangeRoleAsync(
        Guid membershipId,
        OrganizationRole role,
        CancellationToken cancellationToken = default);

    Task<Result> RemoveAsync(
        Guid membershipId,
        CancellationToken cancellationToken = default);
}
