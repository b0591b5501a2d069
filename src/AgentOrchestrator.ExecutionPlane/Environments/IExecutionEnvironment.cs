namespace AgentOrchestrator.ExecutionPlane.Environments;

/// <summary>Where an execution's workspace lives: picks its root folder and each repository's folder.</summary>
public interface IExecutionEnvironment
{
    string Kind { get; }

    Task<PreparedWorkspace> PrepareAsync(WorkspacePreparationRequest request, CancellationToken cancellationToken = default);
}
