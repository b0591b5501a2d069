/*
 * Stores an organization's GitHub installation. Get returns null when there is none, upsert sets
 * the installation id and account login inside a Result, and remove answers with a bool.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Repositories;

namespace AgentOrchestrator.Application.Abstractions;

public interface IGitHubInstallationStore
{
    Task<OrganizationGitHubInstallation?> GetByOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
    Task<Result<OrganizationGitHubInstallation>> UpsertAsync(
        Guid organizationId,
        long installationId,
        string accountLogin,
        CancellationToken cancellationToken = default);
    Task<bool> RemoveAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
