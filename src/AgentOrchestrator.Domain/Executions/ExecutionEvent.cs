/*
 * Records one timestamped event for an execution with an optional message and JSON payload;
 * instances come only from Create, since the constructor is private.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Executions;

public sealed class ExecutionEvent : Entity
{
    private ExecutionEvent()
    {
    }

    public required Guid ExecutionId { get; init; }
    public required ExecutionEventType Type { get; init; }
    public required DateTimeOffset OccurredAt { get; init; }
    public string? Message { get; init; }
    public string? PayloadJson { get; init; }
    public int Sequence { get; init; }

    /// <summary>
    /// Stores each argument as given, with the sequence number supplied by the caller; a null
    /// occurredAt becomes the current UTC time.
    /// </summary>
    public static ExecutionEvent Create(
        Guid executionId,
        ExecutionEventType type,
        int sequence,
        string? message = null,
        string? payloadJson = null,
        DateTimeOffset? occurredAt = null) => new()
    {
        ExecutionId = executionId,
        Type = type,
        Sequence = sequence,
        Message = message,
        PayloadJson = payloadJson,
        OccurredAt = occurredAt ?? DateTimeOffset.UtcNow
    };
}
