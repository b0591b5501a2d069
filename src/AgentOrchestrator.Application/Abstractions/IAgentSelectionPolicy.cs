/*
 * Ranks selection candidates and returns only their ids, in the chosen order.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IAgentSelectionPolicy
{
    IReadOnlyList<Guid> Order(IReadOnlyList<AgentSelectionCandidate> candidates);
}
