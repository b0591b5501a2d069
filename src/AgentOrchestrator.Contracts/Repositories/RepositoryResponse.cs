/*
 * Describes a stored repository; CloneUrlProbe is optional and is null when omitted.
 */
namespace AgentOrchestrator.Contracts.Repositories;

public sealed record RepositoryResponse(
    Guid Id,
    Guid OrganizationId,
    string Name,
    string CloneUrl,
    string DefaultBranch,
    string ExternalId,
    string? CloneUrlProbe = null);
