/*
 * Forwards one execution's agent notifications (started, message, progress, completed) to the
 * execution event store, one event per notification. Each handler checks the execution id, then
 * enters the single-slot gate, then checks the completion state and appends. The shared _completed
 * flag makes completion one-way: once it is set, start, message and progress calls throw, and so
 * does a second completion.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.ExecutionPlane.Agents;

namespace AgentOrchestrator.ExecutionPlane.Coordination;

// Translates the runner's observer notifications onto the execution's event stream. The observer serialises
// appends with a semaphore because notifications may arrive from separate tasks.
internal sealed class ExecutionEventAgentObserver(
    IExecutionEventStore eventStore,
    Guid executionId) : IAgentObserver, IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set to 1 by the first OnCompletedAsync call and never reset, so one observer instance
    /// accepts at most one completion.
    /// </summary>
    private int _completed;
    /// <summary>
    /// The exchange in Dispose makes repeated calls a no-op, so the semaphore is disposed only
    /// once.
    /// </summary>
    private int _disposed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _gate.Dispose();
    }

    public async Task OnStartedAsync(AgentStartedNotification notification, CancellationToken cancellationToken = default)
    {
        // The id check runs before waiting on the gate, so a notification for another execution
        // fails without taking the lock.
        EnsureSameExecution(notification.ExecutionId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // This check runs inside the gate, so a message racing with completion is either
            // appended before the Completed event or rejected.
            EnsureNotCompleted();
            await eventStore.AppendAsync(executionId, ExecutionEventType.AgentSessionStarted, notification.AgentKey, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task OnMessageAsync(AgentMessageNotification notification, CancellationToken cancellationToken = default)
    {
        EnsureSameExecution(notification.ExecutionId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            EnsureNotCompleted();
            // The doubled braces are literal braces, so the payload is {"kind":"<Kind>"} with the
            // enum name inserted unescaped.
            await eventStore.AppendAsync(executionId, ExecutionEventType.AgentMessageReceived, notification.Text, $"{{\"kind\":\"{notification.Kind}\"}}", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task OnProgressAsync(AgentProgressNotification notification, CancellationToken cancellationToken = default)
    {
        EnsureSameExecution(notification.ExecutionId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            EnsureNotCompleted();
            await eventStore.AppendAsync(executionId, ExecutionEventType.AgentProgressReported, notification.Message, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task OnCompletedAsync(AgentCompletedNotification notification, CancellationToken cancellationToken = default)
    {
        EnsureSameExecution(notification.ExecutionId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Completion is terminal for the agent's event stream. Rejecting a repeat Completed (or a later
            // message) keeps a misbehaving agent from writing events after it completed.
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                // The flag is set before the append below, so if AppendAsync throws, the observer
                // still counts as completed and later calls are rejected.
                throw new InvalidOperationException("Agent observer already received Completed.");
            }

            // When Summary is null, the status name becomes the event text, and it is also written
            // as the JSON status payload.
            await eventStore.AppendAsync(
                executionId,
                ExecutionEventType.AgentSessionCompleted,
                notification.Summary ?? notification.Status.ToString(),
                $"{{\"status\":\"{notification.Status}\"}}",
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void EnsureSameExecution(Guid notifiedExecutionId)
    {
        if (notifiedExecutionId != executionId)
        {
            throw new InvalidOperationException($"Observer received notification for execution '{notifiedExecutionId}' but was bound to '{executionId}'.");
        }
    }

    private void EnsureNotCompleted()
    {
        if (Volatile.Read(ref _completed) != 0)
        {
            throw new InvalidOperationException("Agent observer must not emit messages after Completed.");
        }
    }
}
