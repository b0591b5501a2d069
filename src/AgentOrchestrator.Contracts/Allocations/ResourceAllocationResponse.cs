using System;

namespace AgentOrchestrator.Contracts.Allocations;

/// <summary>
/// Response representing a resource allocation.
/// </summary>
/// <param name="Id">Allocation unique identifier.</param>
/// <param name="ExecutionId">Execution unique identifier.</param>
/// <param name="AgentResourceId">Agent resource unique identifier.</param>
/// <param name="Status">Allocation status string.</param>
/// <param name="AllocatedAt">UTC timestamp when the allocation was created.</param>
/// <param name="LeaseExpiresAt">UTC timestamp when the allocation lease expires.</param>
/// <param name="LastHeartbeatAt">UTC timestamp of the last heartbeat (if any).</param>
/// <param name="ReleasedAt">UTC timestamp when released (if released).</param>
/// <param name="ReleaseReason">Human-readable reason for release (if released).</param>
public sealed record ResourceAllocationResponse(
    Guid Id,
    Guid ExecutionId,
    Guid AgentResourceId,
    string Status,
    DateTimeOffset AllocatedAt,
    DateTimeOffset LeaseExpiresAt,
    DateTimeOffset? LastHeartbeatAt,
    DateTimeOffset? ReleasedAt,
    string? ReleaseReason);
