namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Safe default used when no persistence layer is wired (test hosts).
/// Platform-root status is simply never granted; other reconciliation still runs.
/// </summary>
public sealed class NullPlatformRootService : IPlatformRootService
{
    /// <summary>
    /// False means root was not granted; it does not stop the caller's other reconciliation.
    /// </summary>
    public Task<bool> ReconcileAsync(
        Guid userId,
        string? verifiedEmail,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<bool> IsRootAsync(
        Guid userId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
}
