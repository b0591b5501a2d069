namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>Receives agent lifecycle and incremental-output notifications. An agent never writes the EventStore directly.</summary>
public interface IAgentNotificationSink
{
    /// <summary>
    /// Both calls are awaited by the agent; the sink, not the agent, decides how notifications
    /// reach the EventStore.
    /// </summary>
    Task PublishStartedAsync(AgentStartedNotification notification, CancellationToken cancellationToken);
    Task PublishMessageAsync(AgentMessageNotification notification, CancellationToken cancellationToken);
}

public sealed record AgentStartedNotification(Guid ExecutionId, string AgentKey, DateTimeOffset Timestamp);

/// <summary>
/// Kind classifies each incremental text chunk; ExecutionId ties it to the matching started
/// notification.
/// </summary>
public sealed record AgentMessageNotification(Guid ExecutionId, AgentMessageKind Kind, string Text, DateTimeOffset Timestamp);
