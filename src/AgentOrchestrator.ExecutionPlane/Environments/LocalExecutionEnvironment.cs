namespace AgentOrchestrator.ExecutionPlane.Environments;

/// <summary>
/// Local workspace under the OS temp directory, namespaced by execution id so names cannot collide across executions.
/// Example: <c>/tmp/agent-orchestrator/workspaces/&lt;executionId&gt;/backend</c>.
/// </summary>
public sealed class LocalExecutionEnvironment : IExecutionEnvironment
{
    public string Kind => "local";

    public Task<PreparedWorkspace> PrepareAsync(WorkspacePreparationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // "N" format gives 32 hex digits without dashes, so each execution has its own folder
        // name.
        var rootPath = Path.Combine(
            Path.GetTempPath(),
            "agent-orchestrator",
            "workspaces",
            request.ExecutionId.ToString("N"));

        var derived = new HashSet<string>(StringComparer.Ordinal);
        var repositories = request.Repositories
            .Select((repo, index) =>
            {
                // An explicit RelativePath wins and is only trimmed; it is not sanitised.
                var folder = string.IsNullOrWhiteSpace(repo.RelativePath)
                    ? SanitizeFolderName(repo.Name, index)
                    : repo.RelativePath.Trim();
                // A derived name already given to an earlier repository gets the index appended.
                if (string.IsNullOrWhiteSpace(repo.RelativePath) && !derived.Add(folder)) folder = $"{folder}-{index}";
                return repo with { RelativePath = folder };
            })
            .ToArray();

        return Task.FromResult(new PreparedWorkspace(rootPath, repositories));
    }

    private static string SanitizeFolderName(string name, int index)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // The index fallback keeps folders distinct.
            return $"repo-{index}";
        }

        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '-', so "a/b" gives "a-b" on every platform.
        var cleaned = new string(name.Trim().Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? $"repo-{index}" : cleaned;
    }
}
