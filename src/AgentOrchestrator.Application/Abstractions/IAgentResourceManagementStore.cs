using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Persistence for agent resources — the operational capacity that
/// authenticates as a catalog agent definition — including
/// their model-intake acceleration credentials. Every operation is strictly
/// tenant-scoped; reads return <c>null</c> rather than throwing.
/// </summary>
public interface IAgentResourceManagementStore
{
    Task<Page<Agent>> ListAgentsAsync(
        int limit,
        int offset,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the resource reads, this returns a non-nullable Agent in its signature.
    /// </summary>
    Task<Agent> GetAgentAsync(Guid agentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch lookup by id. The result list need not match the input count or order.
    /// </summary>
    Task<IReadOnlyList<Agent>> GetAgentsAsync(
        IReadOnlyCollection<Guid> agentIds,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// visibleToUserId and includeOwnerRestricted narrow the listing per caller. The defaults (no
    /// user filter, restricted resources included) give the widest view.
    /// </summary>
    Task<Page<AgentResource>> ListResourcesAsync(
        Guid organizationId,
        Guid agentId,
        int limit,
        int offset,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both organizationId and agentId are passed, so a resource id from another tenant or agent
    /// cannot be reached through this lookup.
    /// </summary>
    Task<AgentResource> GetResourceAsync(
        Guid organizationId,
        Guid agentId,
        Guid resourceId,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = true,
        CancellationToken cancellationToken = default);

    /// <summary>Resource lookup by id alone — for credential self-service, where the caller knows the resource but the route does not carry its agent id.</summary>
    Task<AgentResource> GetResourceByIdAsync(
        Guid organizationId,
        Guid resourceId,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = true,
        CancellationToken cancellationToken = default);

    /// <summary>First-writer-wins owner slot: true only when this call claimed an empty owner slot for a verified member resource; false when the slot is taken or ownership was already assigned and must be changed through the ownership replacement flow.</summary>
    Task<bool> TryAssignOwnerIfMemberAsync(
        Guid organizationId,
        Guid agentId,
        Guid resourceId,
        Guid? ownerUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Tracked variant for mutating operations (benchmark write-backs): mutations on the returned aggregate persist via <see cref="IUnitOfWork"/>.</summary>
    Task<AgentResource> GetResourceForUpdateAsync(
        Guid organizationId,
        Guid agentId,
        Guid resourceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only stages the resource; nothing in this signature saves it, and the Task-returning methods
    /// here are where I/O happens.
    /// </summary>
    void Add(AgentResource resource);
}
