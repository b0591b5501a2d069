/*
 * Immutable request record holding one string credential reference identifier, compared by value.
 */
namespace AgentOrchestrator.Contracts.Agents
{
    public sealed record UpdateAgentResourceCredentialReferenceRequest(string CredentialReferenceId);
}
