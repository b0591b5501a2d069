/*
 * Manages a per-organization plan override: read it (null when absent), upsert its limits, or
 * remove it.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

public interface IOrganizationPlanOverrideStore
{
    Task<OrganizationPlanOverride?> GetByOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// maxSeats is nullable, but the concurrency and daily execution limits are required, so every
    /// upsert sets both of those.
    /// </summary>
    Task<Result<OrganizationPlanOverride>> UpsertAsync(
        Guid organizationId,
        int? maxSeats,
        int maxConcurrency,
        int maxExecutionsPerDay,
        CancellationToken cancellationToken = default);

    Task<bool> RemoveAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
