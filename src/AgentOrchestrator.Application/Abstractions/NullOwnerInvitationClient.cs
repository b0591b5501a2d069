using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Safe default used when no identity backend is registered (the single tenant
/// test host, for example). Every operation reports an unavailable error rather
/// than pretending an invitation was sent.
/// </summary>
public sealed class NullOwnerInvitationClient : IOwnerInvitationClient
{
    /// <summary>
    /// Callers can test this before inviting instead of handling the failure.
    /// </summary>
    public bool IsConfigured => false;

    public Task<Result<OwnerInvitation>> InviteAsync(
        string email,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Result.Failure<OwnerInvitation>(NotConfigured()));

    public Task<Result<IReadOnlyList<OwnerInvitation>>> ListPendingAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult(
            Result.Failure<IReadOnlyList<OwnerInvitation>>(NotConfigured()));

    public Task<Result> RevokeAsync(
        string invitationId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Result.Failure(NotConfigured()));

    /// <summary>
    /// Fails rather than returning false, so "not invited" is never confused with "cannot tell".
    /// </summary>
    public Task<Result<bool>> WasInvitedAsync(
        string email,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Result.Failure<bool>(NotConfigured()));

    /// <summary>
    /// One shared error so every operation reports the same unavailable message.
    /// </summary>
    private static DomainError NotConfigured() =>
        DomainError.Unavailable("Owner invitations are not configured on this deployment.");
}
