/*
 * Accepts execution events and keeps none of them, so both listings return nothing for any
 * execution, offset or sequence. Only the append methods check their cancellation token; the
 * listings ignore it.
 */
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Placeholder used only when no storage is wired (e.g. certain test options).
/// </summary>
public sealed class NullExecutionEventStore : IExecutionEventStore
{
    public Task<ExecutionEventPage> ListAsync(
        Guid executionId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new ExecutionEventPage(Array.Empty<ExecutionEvent>(), 0));

    /// <summary>
    /// Any sequence value, including a negative one, gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<ExecutionEvent>> ListAfterSequenceAsync(
        Guid executionId,
        int sequence,
        int limit,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ExecutionEvent>>(Array.Empty<ExecutionEvent>());

    public Task AppendAsync(
        Guid executionId,
        ExecutionEventType type,
        string? message = null,
        string? payloadJson = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task AppendAsync(ExecutionEvent executionEvent, CancellationToken cancellationToken = default)
    {
        // The null check runs before the cancellation check, so a null event with a cancelled
        // token throws ArgumentNullException, not OperationCanceledException.
        ArgumentNullException.ThrowIfNull(executionEvent);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}
