using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Failure-tolerant alert persistence: a store error never blocks the interaction transition that triggered it.</summary>
public interface IInteractionAlertService
{
    /// <summary>
    /// Opens an alert for an interaction that needs attention.
    /// </summary>
    Task RaiseAsync(
        WorkflowInteraction interaction,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves alerts by interaction id, so it can run without loading the interaction.
    /// </summary>
    Task ResolveAsync(
        Guid organizationId,
        Guid workflowInteractionId,
        CancellationToken cancellationToken = default);
}
