using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Node registry lifecycle operations, scoped by organization.
/// </summary>
public interface IExecutionNodeLifecycleService
{
    /// <summary>Removes a non-Online node registry entry. Node-local credential store entries are never deleted by this operation.</summary>
    Task<Result> DeleteAsync(
        Guid organizationId,
        Guid executionNodeId,
        CancellationToken cancellationToken = default);

    /// <summary>Re-arms the single-pass busy-but-Pending reevaluation that shortens the effective dormancy for a node whose resources are occupied. Bounded per node: exactly one pass until rearmed by this call.</summary>
    Task<Result<DateTimeOffset>> SnoozeDormancyAsync(
        Guid organizationId,
        Guid executionNodeId,
        CancellationToken cancellationToken = default);
}
