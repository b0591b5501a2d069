/*
 * Cancels an execution by id; on success, the signal tells whether the execution Stopped or only
 * had a signal sent.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface IExecutionCancellationService
{
    Task<Result<ExecutionCancellationSignal>> CancelAsync(
        Guid executionId,
        CancellationToken cancellationToken = default);
}

public enum ExecutionCancellationSignal
{
    Stopped = 0,
    SignalSent = 1,
}
