namespace AgentOrchestrator.Contracts.Allocations;

/// <summary>
/// Wrapper response that indicates whether any active allocation exists.
/// </summary>
/// <param name="HasActiveAllocation">True when an active allocation exists.</param>
/// <param name="Allocation">The active allocation detail when present.</param>
public sealed record AllocationStateResponse(
    bool HasActiveAllocation,
    ResourceAllocationResponse? Allocation);
