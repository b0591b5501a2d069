using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Organization invitation lifecycle: offline invite creation, owner listing
/// with hashed-token exclusion, offline revocation, and verified-email
/// reconciliation. The reconciliation and revocation methods never throw for an
/// unknown token or id - missing or non-pending rows are treated as no-ops, and
/// the caller receives a success result.
/// </summary>
public interface IOrganizationInvitationService
{
    /// <summary>
    /// The role passed here is the role the invitee will hold once they join.
    /// </summary>
    Task<Result<OrganizationInvitation>> CreateAsync(
        Guid organizationId,
        Guid invitedByUserId,
        string email,
        OrganizationRole role,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OrganizationInvitation>> ListAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    Task<Result> RevokeAsync(
        Guid organizationId,
        Guid invitationId,
        CancellationToken cancellationToken = default);

    Task<PendingInvitationSummary?> FindPendingForEmailAsync(
        string email,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Run after a user's email is verified, to turn any pending invitation into a membership.
    /// </summary>
    Task ReconcileAsync(
        Guid userId,
        string email,
        CancellationToken cancellationToken = default);
}
