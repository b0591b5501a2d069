/*
 * Ranks agents so that those with an eligible resource come before the rest.
 */
namespace AgentOrchestrator.Application.Abstractions;

public sealed record AgentSelectionCandidate(
    Guid AgentId,
    bool HasEligibleResource);

public sealed class EligibleAgentFirstSelectionPolicy : IAgentSelectionPolicy
{
    /// <summary>
    /// Both groups keep their input order, so [A no, B yes, C no] yields [B, A, C].
    /// </summary>
    public IReadOnlyList<Guid> Order(
        IReadOnlyList<AgentSelectionCandidate> candidates) =>
        candidates
            .Where(candidate => candidate.HasEligibleResource)
            .Concat(candidates.Where(candidate => !candidate.HasEligibleResource))
            .Select(candidate => candidate.AgentId)
            .ToArray();
}
