/*
 * Request to create a repository, giving its organization, name, clone URL, default branch and
 * external id.
 */
using AgentOrchestrator.Contracts.Common;

namespace AgentOrchestrator.Contracts.Repositories;

public sealed record CreateRepositoryRequest(
    Guid OrganizationId,
    string Name,
    string CloneUrl,
    string DefaultBranch,
    string ExternalId) : IOrganizationScopedRequest;
