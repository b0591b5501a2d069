namespace AgentOrchestrator.ExecutionPlane.Workspaces;

/// <summary>Materializes an execution's repositories on disk and removes them afterwards.</summary>
public interface IWorkspaceManager
{
    Task<PhysicalWorkspace> MaterializeAsync(WorkspaceMaterializationRequest request, CancellationToken cancellationToken = default);

    Task CleanupAsync(PhysicalWorkspaceHandle handle, CancellationToken cancellationToken = default);
}
