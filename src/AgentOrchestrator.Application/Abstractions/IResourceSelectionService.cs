/*
 * Declares how an execution obtains an exclusive resource allocation for an Agent, with failures
 * returned as a Result rather than thrown. A routing candidate pairs a resource id with its access
 * mode. The list-based overload is a default interface method that checks the list and forwards to
 * the single-Agent overload, so an implementer only has to supply that one.
 */
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public sealed record AgentResourceRoutingCandidate(
    Guid AgentResourceId,
    AgentAccessMode AccessMode);
/// <summary>
/// 执行资源选择器。
/// 根据机构、Agent、优先资源、可用性、访问模式、负载与能力来选择执行资源。
/// </summary>
public interface IResourceSelectionService
{
    /// <summary>
    /// 为指定 Agent 选择可用执行资源并创建排他性分配。
    /// </summary>
    Task<Result<ResourceAllocation>> SelectAndAllocateAsync(
        Guid organizationId,
        Guid agentId,
        Guid executionId,
        Guid? preferredAgentResourceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 为一次执行选择单个 Agent 资源。 当前 Agent-only 实现不支持跨 Agent 资源选择，必须由阶段输入传入单一 Agent。
    /// </summary>
    public Task<Result<ResourceAllocation>> SelectAndAllocateAsync(
        Guid organizationId,
        IReadOnlyList<Guid> requestedAgentIds,
        Guid executionId,
        Guid? preferredAgentResourceId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requestedAgentIds);

        // Exactly one Agent is accepted: an empty list or two ids both produce a validation
        // failure inside an already completed task, not an exception.
        if (requestedAgentIds.Count != 1)
        {
            return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Validation(
                "This resource selection implementation does not support cross-Agent selection.")));
        }

        return SelectAndAllocateAsync(organizationId, requestedAgentIds[0], executionId, preferredAgentResourceId, cancellationToken);
    }
}
