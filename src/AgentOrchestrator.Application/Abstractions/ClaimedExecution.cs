namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Snapshot of a freshly claimed execution envelope: the execution, its task, the allocated
/// agent resource and the allocation's lease.
/// </summary>
public sealed record ClaimedExecution(
    Guid ExecutionId,
    Guid TaskId,
    Guid AgentResourceId,
    Guid AllocationId,
    Guid LeaseToken,
    DateTimeOffset LeaseExpiresAt);
