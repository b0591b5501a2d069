/*
 * Abstracts a git hosting provider for one organization: it fetches one repository by owner and
 * name, or searches repositories up to a result limit.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IGitProvider
{
    string ProviderName { get; }   // "github" | "gitlab"

    Task<GitRepositoryInfo> GetRepositoryAsync(
        Guid organizationId,
        string owner,
        string name,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitRepositoryInfo>> SearchRepositoriesAsync(
        Guid organizationId,
        string query,
        int limit,
        CancellationToken cancellationToken = default);
}
