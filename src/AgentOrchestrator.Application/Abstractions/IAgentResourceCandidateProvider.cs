/*
 * Lists the candidate resource ids for one agent within one organization.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IAgentResourceCandidateProvider
{
    Task<IReadOnlyList<Guid>> GetCandidateResourceIdsAsync(
        Guid organizationId,
        Guid agentId,
        CancellationToken cancellationToken = default);
}
