/*
 * Writes or overwrites a text file from the JSON "path" and "content" arguments. The path is
 * resolved through the workspace context, and any missing parent directories are created first.
 * All work is synchronous and is wrapped in completed tasks, and filesystem exceptions are mapped
 * to Failed results.
 */
using System.Text.Json;

namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>
/// Write (or overwrite) a text file inside the workspace, creating parent directories as needed.
/// </summary>
public sealed class WriteFileTool : IWorkspaceTool
{
    public string Name => "write_file";

    public Task<ToolExecutionResult> ExecuteAsync(
        string argumentsJson,
        WorkspaceToolContext workspace,
        CancellationToken cancellationToken = default)
    {
        string? path;
        string? content;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            var root = document.RootElement;
            path = root.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;
            content = root.TryGetProperty("content", out var contentProp) ? contentProp.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return Task.FromResult(ToolExecutionResult.Failed($"Invalid arguments JSON: {ex.Message}"));
        }

        // Only a missing or null content is rejected; an empty string is allowed and produces an
        // empty file.
        if (content is null)
        {
            return Task.FromResult(ToolExecutionResult.Failed("content must be provided."));
        }

        if (!workspace.TryResolvePath(path, out var fullPath, out var error))
        {
            return Task.FromResult(ToolExecutionResult.Failed(error));
        }

        try
        {
            // The resolved path lies under the workspace root, so its parent is either the root or
            // a folder below it. CreateDirectory does nothing when that folder already exists.
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(fullPath, content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Task.FromResult(ToolExecutionResult.Failed($"Could not write '{path}': {WorkspacePath.DescribeFileSystemError(ex)}"));
        }

        // content.Length counts UTF-16 characters, not the bytes written to disk.
        return Task.FromResult(ToolExecutionResult.Ok($"Wrote {content.Length} characters to {path}."));
    }
}
