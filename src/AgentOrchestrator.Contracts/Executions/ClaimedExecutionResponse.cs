/*
 * Immutable positional record grouping execution, task, resource and allocation ids with a lease
 * token, its expiry and a coordination snapshot.
 */
namespace AgentOrchestrator.Contracts.Executions;

public sealed record ClaimedExecutionResponse(
    Guid ExecutionId,
    Guid TaskId,
    Guid AgentResourceId,
    Guid AllocationId,
    Guid LeaseToken,
    DateTimeOffset LeaseExpiresAt,
    ExecutionCoordinationSnapshotResponse Coordination);
