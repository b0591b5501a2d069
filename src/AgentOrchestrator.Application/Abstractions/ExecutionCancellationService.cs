/*
 * Chooses how to cancel from the execution's current status. Preparing and Running executions go
 * to the allocator, Pending and Queued ones are marked cancelled, saved and logged, and any other
 * status is refused as a conflict. The result reports which of the two happened, and only the
 * Pending or Queued path changes the stored status here.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Cancels an execution on request. One that has not started is cancelled at once. One that a worker
/// is preparing or running is signalled by releasing its allocation: the worker's next lease renewal
/// fails, it stops the agent and records the cancellation itself.
/// </summary>
public sealed class ExecutionCancellationService : IExecutionCancellationService
{
    private readonly IExecutionRepository _executions;
    private readonly IResourceAllocator _allocator;
    private readonly IExecutionEventStore _eventStore;
    private readonly IUnitOfWork _unitOfWork;

    public ExecutionCancellationService(
        IExecutionRepository executions,
        IResourceAllocator allocator,
        IExecutionEventStore eventStore,
        IUnitOfWork unitOfWork)
    {
        _executions = executions ?? throw new ArgumentNullException(nameof(executions));
        _allocator = allocator ?? throw new ArgumentNullException(nameof(allocator));
        _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
    }

    public async Task<Result<ExecutionCancellationSignal>> CancelAsync(
        Guid executionId,
        CancellationToken cancellationToken = default)
    {
        // A null from the repository becomes NotFound; no other step runs.
        var execution = await _executions.GetByIdAsync(executionId, cancellationToken).ConfigureAwait(false);
        if (execution is null)
        {
            return Result.Failure<ExecutionCancellationSignal>(DomainError.NotFound(nameof(Execution), executionId));
        }

        // Active executions are not marked here, so their outcome depends only on whether the
        // allocator released something.
        if (execution.Status is ExecutionStatus.Preparing or ExecutionStatus.Running)
        {
            var released = await _allocator.ReleaseForExecutionAsync(executionId, cancellationToken).ConfigureAwait(false);
            if (released.IsFailure)
            {
                return Result.Failure<ExecutionCancellationSignal>(released.Error!);
            }

            // False means the allocator had nothing to release for this execution, so no worker
            // would notice; that is reported as a conflict rather than as a success.
            return released.Value
                ? Result.Success(ExecutionCancellationSignal.SignalSent)
                : Result.Failure<ExecutionCancellationSignal>(DomainError.Conflict(
                    $"Execution '{executionId:D}' is {execution.Status} but holds no allocation to signal."));
        }

        // Reached only for statuses other than Preparing and Running; anything besides Pending or
        // Queued is refused with its status in the message.
        if (execution.Status is not (ExecutionStatus.Pending or ExecutionStatus.Queued))
        {
            return Result.Failure<ExecutionCancellationSignal>(DomainError.Conflict(
                $"Cannot cancel execution in status '{execution.Status}'."));
        }

        // MarkCancelled can still refuse; its error is returned and nothing is saved.
        var cancelled = execution.MarkCancelled();
        if (cancelled.IsFailure)
        {
            return Result.Failure<ExecutionCancellationSignal>(cancelled.Error!);
        }

        // The save comes before the event, so an event is appended only for a cancellation that
        // was stored; if the save throws, no event is written.
        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // CancellationToken.None: once the status is saved, the event is written even if the
        // caller has cancelled since.
        await _eventStore.AppendAsync(
                executionId,
                ExecutionEventType.ExecutionCancelled,
                "Cancelled on request before it started.",
                cancellationToken: CancellationToken.None)
            .ConfigureAwait(false);
        return Result.Success(ExecutionCancellationSignal.Stopped);
    }
}
