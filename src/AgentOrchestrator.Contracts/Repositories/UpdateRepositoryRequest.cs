/*
 * Carries only the editable fields; the organization and external id are not included.
 */
namespace AgentOrchestrator.Contracts.Repositories;

public sealed record UpdateRepositoryRequest(
    string Name,
    string CloneUrl,
    string DefaultBranch);
