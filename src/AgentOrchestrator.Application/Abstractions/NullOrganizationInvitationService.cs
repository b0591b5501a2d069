/*
 * Refuses invitation writes and reports no invitations. Creating or revoking yields a Conflict
 * failure reading "Not configured.", listing gives an empty list, and finding a pending invitation
 * for an email gives null. Reconciliation completes successfully without doing anything, so
 * awaiting it neither fails nor changes any state.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Safe default that refuses persistence-backed invitation operations until a
/// storage-backed implementation is registered.
/// </summary>
public sealed class NullOrganizationInvitationService : IOrganizationInvitationService
{
    public Task<Result<OrganizationInvitation>> CreateAsync(
        Guid organizationId,
        Guid invitedByUserId,
        string email,
        OrganizationRole role,
        CancellationToken cancellationToken = default)
        => Task.FromResult(
            Result.Failure<OrganizationInvitation>(
                DomainError.Conflict("Not configured.")));

    public Task<IReadOnlyList<OrganizationInvitation>> ListAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<OrganizationInvitation>>([]);

    /// <summary>
    /// The failure does not depend on whether the invitation id exists, since nothing is stored to
    /// check it against.
    /// </summary>
    public Task<Result> RevokeAsync(
        Guid organizationId,
        Guid invitationId,
        CancellationToken cancellationToken = default)
        => Task.FromResult(
            Result.Failure(
                DomainError.Conflict("Not configured.")));

    public Task<PendingInvitationSummary?> FindPendingForEmailAsync(
        string email,
        CancellationToken cancellationToken = default)
        => Task.FromResult<PendingInvitationSummary?>(null);

    public Task ReconcileAsync(
        Guid userId,
        string email,
        CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
