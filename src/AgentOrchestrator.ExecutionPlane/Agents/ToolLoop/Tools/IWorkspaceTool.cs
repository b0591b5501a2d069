namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>A tool the model may call by <see cref="Name"/>, confined to the workspace it is given.</summary>
public interface IWorkspaceTool
{
    string Name { get; }

    Task<ToolExecutionResult> ExecuteAsync(string argumentsJson, WorkspaceToolContext workspace, CancellationToken cancellationToken = default);
}
