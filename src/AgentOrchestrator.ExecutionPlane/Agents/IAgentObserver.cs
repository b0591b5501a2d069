namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>Receives an agent run's lifecycle and incremental-output notifications.</summary>
public interface IAgentObserver
{
    Task OnStartedAsync(AgentStartedNotification notification, CancellationToken cancellationToken = default);

    Task OnMessageAsync(AgentMessageNotification notification, CancellationToken cancellationToken = default);

    Task OnProgressAsync(AgentProgressNotification notification, CancellationToken cancellationToken = default);

    Task OnCompletedAsync(AgentCompletedNotification notification, CancellationToken cancellationToken = default);
}
