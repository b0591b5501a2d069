namespace AgentOrchestrator.ExecutionPlane.Workspaces;

/// <summary>Settings of the local workspace manager, bound from the <c>Workspace</c> section.</summary>
public sealed class LocalWorkspaceOptions
{
}
