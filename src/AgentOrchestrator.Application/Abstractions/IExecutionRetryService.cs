namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Server-owned retry decision on a terminal failure: reopen the execution to
/// Pending and reset its agent back to Idle when the failure is transient and
/// the attempt budget has room; otherwise leave the execution Failed and free
/// the agent through the normal reset. Safe across invocations via status-guarded CAS.
/// </summary>
public interface IExecutionRetryService
{
    /// <summary>
    /// One retry decision per call under the given policy; only Requeued reopens the execution.
    /// </summary>
    Task<ExecutionRetryOutcome> TryRequeueForRetryAsync(
        Guid executionId,
        RetryPolicyOptions policy,
        CancellationToken cancellationToken = default);
}

public enum ExecutionRetryOutcome
{
    /// <summary>
    /// Requeued is pinned to 0; the members after it take implicit values, so appending new members
    /// keeps the existing values stable.
    /// </summary>
    Requeued = 0,
    AttemptsExhausted,
    NotRetryable,
    RetriesDisabled,
    /// <summary>A run-level cancel was observed or requested; the attempt settles as Cancelled.</summary>
    WorkflowRunCancelling,
    /// <summary>The owning organization is payment-overdue; the attempt settles as Cancelled.</summary>
    PaymentOverdue,
}
