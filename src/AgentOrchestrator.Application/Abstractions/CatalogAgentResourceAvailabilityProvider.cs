/*
 * Reports whether an agent resource is usable now by probing its credential. When the resolver
 * also offers an existence check, that check alone decides the status. Otherwise a full resolve is
 * made and the returned material is disposed at once. Resolver failures become Unavailable
 * snapshots carrying the error message, and an empty id yields Unknown without calling the
 * resolver.
 */
using AgentOrchestrator.Application.Observability;
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Cheap probe: credential existence only when the resolver supports it, otherwise a resolve whose material is
/// disposed right away.
/// </summary>
public sealed class CatalogAgentResourceAvailabilityProvider : IAgentResourceAvailabilityProvider
{
    private readonly ICredentialResolver _credentialResolver;

    public CatalogAgentResourceAvailabilityProvider(ICredentialResolver credentialResolver)
        => _credentialResolver = credentialResolver ?? throw new ArgumentNullException(nameof(credentialResolver));

    public async Task<AgentResourceAvailabilitySnapshot> GetAvailabilityAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An empty id returns an Unknown snapshot instead of throwing, and no resolver call is
        // made.
        if (agentResourceId == Guid.Empty)
        {
            return AgentResourceAvailabilitySnapshot.Unknown(agentResourceId, "AgentResourceId is required.");
        }

        if (_credentialResolver is ICredentialAvailabilityResolver availabilityResolver)
        {
            var existing = await availabilityResolver.ExistsAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
            if (existing.IsFailure)
            {
                // Only the existence-check path counts failures in this metric; a failed full
                // resolve further down is not counted.
                AgentOrchestratorMetrics.CredentialAvailabilityFailures.Add(1);
                return AgentResourceAvailabilitySnapshot.Unavailable(agentResourceId, existing.Error.Message);
            }

            return existing.Value
                ? AgentResourceAvailabilitySnapshot.Available(agentResourceId)
                : AgentResourceAvailabilitySnapshot.Unavailable(agentResourceId, "Credential is not available.");
        }

        var resolved = await _credentialResolver.ResolveAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        if (resolved.IsFailure)
        {
            return AgentResourceAvailabilitySnapshot.Unavailable(agentResourceId, resolved.Error.Message);
        }

        // The material only has to resolve successfully, so it is released immediately and never
        // handed to the caller.
        resolved.Value?.Dispose();

        return AgentResourceAvailabilitySnapshot.Available(agentResourceId);
    }
}
