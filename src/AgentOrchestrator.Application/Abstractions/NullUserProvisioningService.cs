using AgentOrchestrator.Domain.Identity;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured user persistence. It never fabricates a user: the call
/// fails in the returned task.
/// </summary>
public sealed class NullUserProvisioningService : IUserProvisioningService
{
    public Task<User> GetOrCreateAsync(
        string externalId,
        string email,
        string displayName,
        bool emailVerified = false,
        CancellationToken cancellationToken = default)
        => Task.FromException<User>(new InvalidOperationException("User persistence is not configured."));
}
