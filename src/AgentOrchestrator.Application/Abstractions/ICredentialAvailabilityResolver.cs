using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Read-only existence probe for a resource's configured credential: never exposes the secret, always host-local.</summary>
public interface ICredentialAvailabilityResolver
{
    /// <summary>
    /// Wrapped in Result so a lookup failure is told apart from "no credential" (false).
    /// </summary>
    Task<Result<bool>> ExistsAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default);
}
