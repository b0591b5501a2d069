/*
 * Reports that memberships cannot be stored: lookups return null, listing returns an empty page,
 * and adding fails with an Unavailable error. Changing a role or removing a membership fails with
 * NotFound instead, which matches GetAsync returning null for the same id. Arguments other than
 * the membership id are ignored, as are cancellation tokens.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Safe default that preserves a clear unavailable error when persistence has
/// not been registered, rather than silently fabricating memberships.
/// </summary>
public sealed class NullOrganizationMembershipService : IOrganizationMembershipService
{
    public Task<OrganizationMembership?> GetAsync(
        Guid membershipId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<OrganizationMembership?>(null);

    public Task<OrganizationMembership?> FindByUserAsync(
        Guid organizationId,
        Guid userId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<OrganizationMembership?>(null);

    /// <summary>
    /// The limit and offset are ignored; any page request gets the same empty page.
    /// </summary>
    public Task<Page<OrganizationMembershipDetail>> ListAsync(
        Guid organizationId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(
            new Page<OrganizationMembershipDetail>(Array.Empty<OrganizationMembershipDetail>(), 0));

    public Task<Result<OrganizationMembership>> AddAsync(
        Guid organizationId,
        Guid userId,
        OrganizationRole role,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Result.Failure<OrganizationMembership>(
            DomainError.Unavailable(
                "Organization membership storage is not configured on this host.")));

    /// <summary>
    /// For example, ChangeRoleAsync(id, role) fails with NotFound, built from the type name
    /// OrganizationMembership and that same id, whatever role is given.
    /// </summary>
    public Task<Result> ChangeRoleAsync(
        Guid membershipId,
        OrganizationRole role,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(
            Result.Failure(DomainError.NotFound(nameof(OrganizationMembership), membershipId)));

    public Task<Result> RemoveAsync(
        Guid membershipId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(
            Result.Failure(DomainError.NotFound(nameof(OrganizationMembership), membershipId)));
}
