namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>Runs a <see cref="ProcessDefinition"/> to a terminal state, reporting to an observer.</summary>
public interface IProcessExecutor
{
    Task<ProcessExecutionResult> ExecuteAsync(
        ProcessDefinition definition,
        IProcessObserver observer,
        CancellationToken cancellationToken = default);
}
