using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Cross-aggregate authoring checks shared by the authoring services: the "preferred resource
/// must belong to one of the requested Agents", "every requested Agent exists" and "every
/// repository is linked to the Project" rules live in exactly one place instead of being copied
/// per service.
/// </summary>
/// <remarks>
/// Every check is repository-backed (<see cref="IAgentResourceManagementStore"/> /
/// <see cref="IProjectRepositoryManagementStore"/> are queried for the persisted truth).
/// </remarks>
public static class TaskAuthoringValidation
{
    /// <summary>
    /// Validates that <paramref name="preferredAgentResourceId"/> names an existing
    /// <c>AgentResource</c> inside the same Organization (<c>organizationId</c> comes from the
    /// owning Project) that belongs to one of <paramref name="requestedAgentIds"/>.
    /// </summary>
    /// <param name="visibleToUserId">
    /// Optional acting user passed through to the store lookup together with
    /// <paramref name="includeOwnerRestricted"/>. Omit it for system / internal paths where no
    /// acting user exists.
    /// </param>
    public static async Task<DomainError?> ValidatePreferredResourceAsync(
        IAgentResourceManagementStore agentStore,
        Guid organizationId,
        Guid preferredAgentResourceId,
        IReadOnlyCollection<Guid> requestedAgentIds,
        CancellationToken cancellationToken,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = true)
    {
        // Visibility is decided by the store using the acting user and the owner-restricted flag,
        // so a resource hidden from that user resolves to null and fails the same way as a missing
        // one.
        var preferredResource = await agentStore.GetResourceByIdAsync(
            organizationId,
            preferredAgentResourceId,
            visibleToUserId,
            includeOwnerRestricted,
            cancellationToken).ConfigureAwait(false);
        // A missing resource and one owned by an Agent outside the requested set share one error
        // message, so the caller cannot tell which rule was broken.
        return preferredResource is null || !requestedAgentIds.Contains(preferredResource.AgentId)
            ? DomainError.Validation("PreferredAgentResourceId must identify an existing AgentResource in this Organization that belongs to one of the requested Agents.")
            : null;
    }

    /// <summary>
    /// Validates that every one of <paramref name="requestedAgentIds"/> identifies an existing
    /// <c>Agent</c>.
    /// </summary>
    public static async Task<DomainError?> ValidateRequestedAgentsExistAsync(
        IAgentResourceManagementStore agentStore,
        IReadOnlyCollection<Guid> requestedAgentIds,
        CancellationToken cancellationToken)
    {
        // The lookup is scoped only by id, not by Organization; the preferred-resource check is
        // the one that applies the Organization scope.
        var agents = await agentStore.GetAgentsAsync(requestedAgentIds, cancellationToken)
            .ConfigureAwait(false);
        // Existence is judged by comparing counts, so the requested collection must hold no
        // duplicates: two copies of one existing id return one Agent, and 1 != 2 rejects a valid
        // set.
        return agents.Count == requestedAgentIds.Count
            ? null
            : DomainError.Validation("Every RequestedAgentId must identify an existing Agent.");
    }

    /// <summary>
    /// Validates that every one of <paramref name="repositoryIds"/> is currently linked to
    /// <paramref name="projectId"/>. No-op for the empty set, which requires no query.
    /// </summary>
    public static async Task<DomainError?> ValidateRepositoriesLinkedAsync(
        IProjectRepositoryManagementStore projectStore,
        Guid projectId,
        IReadOnlyCollection<Guid> repositoryIds,
        CancellationToken cancellationToken)
    {
        // An empty set is valid here and skips the store round trip entirely.
        if (repositoryIds.Count == 0)
        {
            return null;
        }

        var linked = await projectStore
            .GetProjectRepositoriesAsync(projectId, repositoryIds, cancellationToken)
            .ConfigureAwait(false);
        // Count comparison again: three distinct ids with only two linked rows gives 2 != 3 and
        // fails, and duplicate ids would make a fully linked set fail too.
        return linked.Count == repositoryIds.Count
            ? null
            : DomainError.Validation("Every RepositoryId must currently be linked to the Project.");
    }
}
