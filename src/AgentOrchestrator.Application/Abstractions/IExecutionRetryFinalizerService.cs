namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Server-owned retry bookkeeping: finalizes failures recorded inside a
/// workflow at the only points the execution store guarantees durable outcome
/// truth - after the authoritative read that triggers the transition-to-failed
/// reply and after an orphan recovery. Scans across all organizations, so the
/// hosted path registers the unscoped variant. Bounded per call; the poller
/// drains the rest.
/// </summary>
public interface IExecutionRetryFinalizerService
{
    /// <summary>
    /// Returns how many failures were finalized in this call; a value below maxCount suggests the
    /// backlog is drained.
    /// </summary>
    Task<int> FinalizeNextBatchAsync(
        int maxCount,
        RetryPolicyOptions policy,
        CancellationToken cancellationToken = default);
}
