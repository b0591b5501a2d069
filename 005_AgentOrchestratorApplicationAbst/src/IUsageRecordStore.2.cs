using AgentOrchestrator.Domain.Usage;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Usage evidence is keyed by execution and attempt count, so each retry of an execution gets its
/// own record.
/// </summary>
public interface IUsageRecordStore
{
    /// <summary>
    /// Records the usage evidence for one completed admission attempt.
    /// </summary>
    Task AppendAsync(UsageRecord record, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether usage evidence already exists for this execution attempt.
    /// </summary>
    Task<bool> ExistsAsync(
        Guid executionId, int attemptCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns every record across the task's executions and attempts.
    /// </summary>
    Task<IReadOnlyList<UsageRecord>> ListByTaskAsync(
        Guid taskId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Usage totals for the organization over the given period.
    /// </summary>
    Task<UsageSummary> GetOrganizationSummaryAsync(
        Guid organizationId, DateTimeOffset periodStart, DateTimeOffset periodEnd,
        CancellationToken cancellationToken = default);
}
