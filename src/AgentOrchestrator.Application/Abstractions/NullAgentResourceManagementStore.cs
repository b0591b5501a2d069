/*
 * Answers every query for agents and agent resources with nothing. Lookups yield null, and lists
 * yield an empty page or list whatever filter, paging or visibility arguments are passed. No
 * method here reads its cancellation token, so a cancelled token still gets a completed result.
 * Writes go two ways: owner assignment reports an error, while Add accepts a resource and keeps
 * nothing.
 */
using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured agent resource persistence.
/// </summary>
public sealed class NullAgentResourceManagementStore : IAgentResourceManagementStore
{
    public Task<Page<Agent>> ListAgentsAsync(
        int limit,
        int offset,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<Agent>(Array.Empty<Agent>(), 0));

    public Task<Agent?> GetAgentAsync(Guid agentId, CancellationToken cancellationToken = default)
        => Task.FromResult<Agent?>(null);

    public Task<IReadOnlyList<Agent>> GetAgentsAsync(
        IReadOnlyCollection<Guid> agentIds,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<Agent>>([]);

    public Task<Page<AgentResource>> ListResourcesAsync(
        Guid organizationId,
        Guid agentId,
        int limit,
        int offset,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = true,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<AgentResource>(Array.Empty<AgentResource>(), 0));

    public Task<AgentResource?> GetResourceAsync(
        Guid organizationId,
        Guid agentId,
        Guid resourceId,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = true,
        CancellationToken cancellationToken = default)
        => Task.FromResult<AgentResource?>(null);

    public Task<AgentResource?> GetResourceByIdAsync(
        Guid organizationId,
        Guid resourceId,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = true,
        CancellationToken cancellationToken = default)
        => Task.FromResult<AgentResource?>(null);

    /// <summary>
    /// This does not return false. It hands back a task already faulted with
    /// InvalidOperationException, so the error appears when the caller awaits the task, not at the
    /// call itself.
    /// </summary>
    public Task<bool> TryAssignOwnerIfMemberAsync(
        Guid organizationId,
        Guid agentId,
        Guid resourceId,
        Guid? ownerUserId,
        CancellationToken cancellationToken = default)
    {
        return Task.FromException<bool>(
            new InvalidOperationException("Agent resource persistence is not configured."));
    }

    public Task<AgentResource?> GetResourceForUpdateAsync(
        Guid organizationId,
        Guid agentId,
        Guid resourceId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<AgentResource?>(null);

    /// <summary>
    /// Nothing is stored, so a resource added here is not returned by any later lookup in this
    /// class.
    /// </summary>
    public void Add(AgentResource resource)
    {
    }
}
