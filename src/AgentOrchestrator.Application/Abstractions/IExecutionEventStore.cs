/*
 * Defines an append-and-read store for each execution's event log. Implementers must supply both
 * append overloads. The three readers, which page by offset, read after a sequence number or fetch
 * the latest terminal event, default to empty or null results, so a store that only appends still
 * compiles and reads as having no events.
 */
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

public interface IExecutionEventStore
{
    Task AppendAsync(
        Guid executionId,
        ExecutionEventType type,
        string? message = null,
        string? payloadJson = null,
        CancellationToken cancellationToken = default);

    Task AppendAsync(
        ExecutionEvent executionEvent,
        CancellationToken cancellationToken = default);

    Task<ExecutionEventPage> ListAsync(
        Guid executionId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(
            new ExecutionEventPage(Array.Empty<ExecutionEvent>(), 0));

    Task<IReadOnlyList<ExecutionEvent>> ListAfterSequenceAsync(
        Guid executionId,
        int sequence,
        int limit,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ExecutionEvent>>(Array.Empty<ExecutionEvent>());

    Task<ExecutionEvent?> GetLatestTerminalAsync(
        Guid executionId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<ExecutionEvent?>(null);
}

/// <summary>
/// Pairs a page of events with a total that is reported separately from the page.
/// </summary>
public sealed record ExecutionEventPage(
    IReadOnlyList<ExecutionEvent> Items,
    int TotalCount);
