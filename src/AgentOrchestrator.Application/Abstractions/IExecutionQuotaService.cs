/*
 * Checks whether an organization, given its tier, has execution capacity, and reports the answer
 * as a Result.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

public interface IExecutionQuotaService
{
    Task<Result> EnsureCapacityAsync(
        Guid organizationId,
        OrganizationTier tier,
        CancellationToken cancellationToken = default);
}
