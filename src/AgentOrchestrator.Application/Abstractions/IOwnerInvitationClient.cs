using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Platform owner-invitation client (Web PubSub access control). Disabled
/// unless configured. List returns a neutral object - it must never expose a
/// Sender filter; callers deduplicate by invitation id.
/// </summary>
public interface IOwnerInvitationClient
{
    bool IsConfigured { get; }

    /// <summary>
    /// Every call returns a Result, so a disabled or failing client reports failure without
    /// throwing.
    /// </summary>
    Task<Result<OwnerInvitation>> InviteAsync(
        string email,
        CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<OwnerInvitation>>> ListPendingAsync(
        CancellationToken cancellationToken = default);

    Task<Result> RevokeAsync(
        string invitationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether an invitation was ever issued for this email.
    /// </summary>
    Task<Result<bool>> WasInvitedAsync(
        string email,
        CancellationToken cancellationToken = default);
}
