using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Read-only roster of named execution nodes; supplies per-node display status alongside the global heartbeat view.</summary>
public interface IExecutionNodeStatusReader
{
    /// <summary>
    /// Lists every node of one organization for display.
    /// </summary>
    Task<IReadOnlyList<ExecutionNode>> ListForOrganizationAsync(
        Guid organizationId, CancellationToken cancellationToken = default);

    Task<bool> ExistsInOrganizationAsync(
        Guid organizationId, Guid executionNodeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Not organization-scoped, unlike the other two reads; null when the id is unknown.
    /// </summary>
    Task<ExecutionNode?> GetAsync(
        Guid executionNodeId, CancellationToken cancellationToken = default);
}
