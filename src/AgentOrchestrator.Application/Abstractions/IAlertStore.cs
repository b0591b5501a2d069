/*
 * Persists alerts for an organization. It can append an alert and resolve open alerts at a given
 * time, either by node and agent key, by interaction, or for a whole node. It can also list, count
 * and acknowledge alerts.
 */
using AgentOrchestrator.Domain.Alerts;

namespace AgentOrchestrator.Application.Abstractions;

public interface IAlertStore
{
    Task AppendAsync(Alert alert, CancellationToken cancellationToken = default);
    Task<bool> ResolveOpenAsync(
        Guid organizationId,
        Guid executionNodeId,
        string agentKey,
        DateTimeOffset at,
        CancellationToken cancellationToken = default);
    Task<bool> ResolveOpenForInteractionAsync(
        Guid organizationId,
        Guid workflowInteractionId,
        DateTimeOffset at,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a count of resolved alerts, unlike the single-target resolves, which only return a
    /// bool.
    /// </summary>
    Task<int> ResolveAllOpenForNodeAsync(
        Guid organizationId,
        Guid executionNodeId,
        DateTimeOffset at,
        CancellationToken cancellationToken = default);
    Task<AlertPage> ListAsync(
        Guid organizationId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default);
    Task<int> CountUnacknowledgedAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Alert>> ListRecentAsync(
        Guid organizationId,
        int count,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Scoped by organization; it records which user acknowledged the alert and when.
    /// </summary>
    Task<bool> AcknowledgeAsync(
        Guid organizationId,
        Guid alertId,
        Guid userId,
        DateTimeOffset at,
        CancellationToken cancellationToken = default);
}
