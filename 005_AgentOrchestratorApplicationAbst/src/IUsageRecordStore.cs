using AgentOrchestrator.Domain.Usage;

namespace AgentOrchestrator.Application.Abstractions;

public interface IUsageRecordStore
{
    Task AppendAsync(UsageRecord record, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by execution and attempt, so retries of one execution are told apart.
    /// </summary>
    Task<bool> ExistsAsync(Guid executionId, int attemptCount, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UsageRecord>> ListByTaskAsync(Guid taskId, CancellationToken cancellationToken = default);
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
