namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>
/// Shared context passed to every built-in tool execution. <see cref="TryResolvePath"/> is the
/// single chokepoint that keeps filesystem tools and any workspace-rooted command tool scoped to
/// the workspace directory.
/// </summary>
public sealed class WorkspaceToolContext
{
    private readonly string _workspaceRoot;

    public WorkspaceToolContext(string workspaceRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceRoot);
        // Normalised once here so every resolve compares against the same absolute root; a
        // relative root would otherwise depend on the process's current directory at each call.
        _workspaceRoot = Path.GetFullPath(workspaceRoot);
    }

    /// <summary>
    /// Resolves <paramref name="relativePath"/> against the workspace root as an absolute
    /// path, including symbolic-link verification. See <see cref="WorkspacePath"/>.
    /// </summary>
    public bool TryResolvePath(string relativePath, out string fullPath, out string error)
        => WorkspacePath.TryResolveWithinRoot(_workspaceRoot, relativePath, out fullPath, out error);

    /// <summary>Working directory for workspace-rooted command tools to run from.</summary>
    internal string WorkingDirectory => _workspaceRoot;
}
