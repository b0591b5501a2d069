namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Platform-root lifecycle under the strict email rule: the single
/// PlatformAdmin-authorized email whose claim is verified in the token is
/// the sole eligible account; reconcile promotes it (idempotent across
/// restarts) and revokes the authority from any other account. Never throws
/// for an unknown/unauthenticated subject — reconcile is a false no-op and
/// IsRootAsync is false.
/// </summary>
public interface IPlatformRootService
{
    /// <summary>
    /// Returns true only when this call confirmed or granted root; a null email never qualifies.
    /// </summary>
    Task<bool> ReconcileAsync(
        Guid userId,
        string? verifiedEmail,
        CancellationToken cancellationToken = default);

    Task<bool> IsRootAsync(
        Guid userId,
        CancellationToken cancellationToken = default);
}
