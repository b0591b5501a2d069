/*
 * Claims up to maxCount pending executions for one organization, optionally on behalf of a
 * specific claiming node.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface IOrganizationExecutionClaimService
{
    Task<Result<IReadOnlyList<ClaimedExecution>>> ClaimNextPendingBatchAsync(
        Guid organizationId,
        int maxCount,
        Guid? claimingNodeId = null,
        CancellationToken cancellationToken = default);
}
