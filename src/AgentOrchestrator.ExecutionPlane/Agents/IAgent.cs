namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>
/// A runtime agent registered under <see cref="AgentKey"/>. An adapter sends one Started and one Completed
/// notification per run and returns failures as an <see cref="AgentResult"/> rather than throwing.
/// </summary>
public interface IAgent
{
    string AgentKey { get; }

    Task<AgentResult> ExecuteAsync(AgentExecutionContext context, IAgentObserver observer, CancellationToken cancellationToken = default);
}
