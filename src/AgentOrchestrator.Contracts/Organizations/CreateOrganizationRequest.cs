/*
 * Request body carrying only the name for a new organization.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record CreateOrganizationRequest(string Name);
