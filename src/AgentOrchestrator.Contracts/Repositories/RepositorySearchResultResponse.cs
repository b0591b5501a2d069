/*
 * Describes a repository found by a search, with no internal or organization id.
 */
namespace AgentOrchestrator.Contracts.Repositories;

public sealed record RepositorySearchResultResponse(
    string ExternalId,
    string Name,
    string CloneUrl,
    string DefaultBranch);
