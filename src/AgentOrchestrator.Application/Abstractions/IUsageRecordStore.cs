using AgentOrchestrator.Domain.Usage;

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
    /// Whether usage evidence already exists for this execution attempt. Keyed by execution and
    /// attempt, so retries of one execution are told apart.
    /// </summary>
    Task<bool> ExistsAsync(Guid executionId, int attemptCount, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns every record across the task's executions and attempts.
    /// </summary>
    Task<IReadOnlyList<UsageRecord>> ListByTaskAsync(Guid taskId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Usage totals for the organization over the given period.
    /// </summary>
    Task<UsageSummary> GetOrganizationSummaryAsync(
        Guid organizationId,
        DateTimeOffset periodStart,
        DateTimeOffset periodEnd,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Store that records nothing: appends are dropped, lookups find nothing, lists are empty and
/// summaries are all zero.
/// </summary>
public sealed class NullUsageRecordStore : IUsageRecordStore
{
    public Task AppendAsync(UsageRecord record, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Always false, so a caller checking for a duplicate attempt will treat every attempt as new.
    /// </summary>
    public Task<bool> ExistsAsync(Guid executionId, int attemptCount, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<IReadOnlyList<UsageRecord>> ListByTaskAsync(Guid taskId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<UsageRecord>>(Array.Empty<UsageRecord>());

    public Task<UsageSummary> GetOrganizationSummaryAsync(
        Guid organizationId,
        DateTimeOffset periodStart,
        DateTimeOffset periodEnd,
        CancellationToken cancellationToken = default) => Task.FromResult(UsageSummary.Empty);
}
