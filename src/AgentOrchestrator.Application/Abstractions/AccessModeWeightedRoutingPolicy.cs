/*
 * Turns routing candidates into an ordered list of resource ids, best first. Each candidate scores
 * the configured weight when its access mode equals the preferred mode, and 0 otherwise. Scores
 * sort descending, and ties fall back to ascending resource id, so equal candidates come out in a
 * repeatable order.
 */
using AgentOrchestrator.Domain.Agents;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Orders candidates by whether their access mode matches
/// <see cref="RoutingPolicyOptions.PreferredAccessMode"/>. No preferred mode configured means a pure
/// stable tie-break (<see cref="AgentResourceRoutingCandidate.AgentResourceId"/>).
/// </summary>
public sealed class AccessModeWeightedRoutingPolicy : IResourceRoutingPolicy
{
    private readonly RoutingPolicyOptions _options;

    public AccessModeWeightedRoutingPolicy(IOptions<RoutingPolicyOptions> options)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    public IReadOnlyList<Guid> Order(IReadOnlyList<AgentResourceRoutingCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        return candidates
            .OrderByDescending(Score)
            .ThenBy(candidate => candidate.AgentResourceId)
            .Select(candidate => candidate.AgentResourceId)
            .ToArray();
    }

    /// <summary>
    /// With weight 10 and only candidate B matching the preferred mode, the order is B then A. With
    /// no preferred mode, every score is 0 and the ids decide the order.
    /// </summary>
    private int Score(AgentResourceRoutingCandidate candidate)
        => _options.PreferredAccessMode is { } preferred && candidate.AccessMode == preferred
            ? _options.PreferredAccessModeWeight
            : 0;
}
