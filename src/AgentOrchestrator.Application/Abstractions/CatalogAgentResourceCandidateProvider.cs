/*
 * Lists the enabled resource ids for one agent within one organization, sorted ascending. Both ids
 * must be non-empty, or an ArgumentException is thrown before the catalog is read.
 */
using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Enabled-resource catalog read only; credential availability is not checked here.
/// </summary>
public sealed class CatalogAgentResourceCandidateProvider : IAgentResourceCandidateProvider
{
    private readonly IExecutionCoordinationCatalog _catalog;

    public CatalogAgentResourceCandidateProvider(IExecutionCoordinationCatalog catalog)
        => _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));

    public async Task<IReadOnlyList<Guid>> GetCandidateResourceIdsAsync(
        Guid organizationId,
        Guid agentId,
        CancellationToken cancellationToken = default)
    {
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        }

        if (agentId == Guid.Empty)
        {
            throw new ArgumentException("AgentId is required.", nameof(agentId));
        }

        // Cancellation is checked after argument validation, so bad ids throw ArgumentException
        // even when the token is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        var resources = await _catalog.ListAgentResourcesAsync(organizationId, agentId, cancellationToken)
            .ConfigureAwait(false);

        // The catalog rows are filtered again by organization and agent, so a row for any other
        // pair is dropped even if the catalog returns it. Ordering by id makes the result stable.
        return resources
            .Where(resource =>
                resource.IsEnabled
                && resource.OrganizationId == organizationId
                && resource.AgentId == agentId)
            .Select(resource => resource.Id)
            .OrderBy(id => id)
            .ToArray();
    }
}
