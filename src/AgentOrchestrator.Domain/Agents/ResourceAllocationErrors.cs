using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Agents;

/// <summary>
/// Errors of resource allocation. The lease codes are the ones <see cref="ResourceAllocation"/>
/// itself returns, and callers compare every code here.
/// </summary>
public static class ResourceAllocationErrors
{
    public static DomainError NoEligibleResource(string message) => new("no_eligible_resource", message);

    public static DomainError ResourceHeldByOtherExecution() =>
        new("allocation_conflict", "The resource is held by another execution.");

    public static DomainError ExecutionAlreadyAllocated() =>
        new("execution_already_allocated", "The execution already holds an active allocation.");

    public static DomainError LeaseNotActive(string message) => new("lease_not_active", message);

    public static DomainError LeaseFenced(string message) => new("lease_fenced", message);

    public static DomainError LeaseExpired(string message) => new("lease_expired", message);
}
