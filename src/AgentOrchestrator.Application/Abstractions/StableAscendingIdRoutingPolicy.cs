namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Orders candidates by strictly ascending <see cref="AgentResourceRoutingCandidate"/>
/// Id, ignoring the given candidate order and access mode entirely.
/// </summary>
public sealed class StableAscendingIdRoutingPolicy : IResourceRoutingPolicy
{
    /// <summary>
    /// Produces a deterministic order that depends only on the ids. Duplicate ids in the input are
    /// kept.
    /// </summary>
    public IReadOnlyList<Guid> Order(IReadOnlyList<AgentResourceRoutingCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        return candidates.Select(c => c.AgentResourceId).OrderBy(id => id).ToArray();
    }
}
