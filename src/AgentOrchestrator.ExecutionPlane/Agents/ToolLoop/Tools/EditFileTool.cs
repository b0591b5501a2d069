using System.Text.Json;

namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>
/// Replace exact text in a file within the workspace — the primary surgical-edit tool for
/// review/tool-use work.
/// </summary>
/// <remarks>
/// <c>old_text</c> must occur exactly once. Zero matches or multiple matches both fail
/// with a message that tells the model to make the edit unambiguous, rather than guessing at
/// which occurrence was intended — a wrong silent edit is worse than a loud failure the model can
/// recover from. The whole file is read into memory and rewritten wholesale, so <see
/// cref="DefaultMaxFileBytes"/> bounds the size of a single editable file.
///
/// Like ReadFileTool/WriteFileTool, this operates strictly within the tool-loop execution
/// workspace (<see cref="WorkspaceToolContext.TryResolvePath"/>) and surfaces filesystem
/// exceptions as in-band <see cref="ToolExecutionResult.Failed"/> results.
/// </remarks>
public sealed class EditFileTool : IWorkspaceTool
{
    public const int DefaultMaxFileBytes = 256 * 1024;

    private readonly int _maxFileBytes;

    public EditFileTool(int maxFileBytes = DefaultMaxFileBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFileBytes, 1, nameof(maxFileBytes));
        _maxFileBytes = maxFileBytes;
    }

    public string Name => "edit_file";

    public async Task<ToolExecutionResult> ExecuteAsync(
        string argumentsJson,
        WorkspaceToolContext workspace,
        CancellationToken cancellationToken = default)
    {
        string? path;
        string? oldText;
        string? newText;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            var root = document.RootElement;
            path = root.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;
            oldText = root.TryGetProperty("old_text", out var oldTextProp) ? oldTextProp.GetString() : null;
            newText = root.TryGetProperty("new_text", out var newTextProp) ? newTextProp.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return ToolExecutionResult.Failed($"Invalid arguments JSON: {ex.Message}");
        }

        // Empty old_text is refused because it would match at index 0 of every file and fail the
        // uniqueness rule meaninglessly.
        if (string.IsNullOrEmpty(oldText))
        {
            return ToolExecutionResult.Failed("old_text must not be empty.");
        }

        // Empty new_text is allowed and deletes the matched text; only a missing or null value is
        // refused.
        if (newText is null)
        {
            return ToolExecutionResult.Failed("new_text must be provided.");
        }

        if (!workspace.TryResolvePath(path, out var fullPath, out var error))
        {
            return ToolExecutionResult.Failed(error);
        }

        string content;
        try
        {
            if (!File.Exists(fullPath))
            {
                return ToolExecutionResult.Failed($"File not found: {path}");
            }

            var fileInfo = new FileInfo(fullPath);
            // The size limit is checked in bytes on disk before the read, so a file over the limit
            // is never loaded into memory.
            if (fileInfo.Length > _maxFileBytes)
            {
                return ToolExecutionResult.Failed(
                    $"'{path}' is {fileInfo.Length} bytes, exceeding the {_maxFileBytes}-byte edit_file limit.");
            }

            // The file is decoded to a string and later written back without keeping its original
            // encoding.
            content = await File.ReadAllTextAsync(fullPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return ToolExecutionResult.Failed($"Could not read '{path}': {WorkspacePath.DescribeFileSystemError(ex)}");
        }

        var firstIndex = content.IndexOf(oldText, StringComparison.Ordinal);
        if (firstIndex < 0)
        {
            return ToolExecutionResult.Failed("old_text was not found in the file.");
        }

        // Searching again from firstIndex + 1 also catches overlapping matches: "aa" in "aaa" is
        // found at 0 and 1 and is refused.
        var secondIndex = content.IndexOf(oldText, firstIndex + 1, StringComparison.Ordinal);
        if (secondIndex >= 0)
        {
            return ToolExecutionResult.Failed(
                "old_text matches more than once; make it more specific to uniquely identify the edit.");
        }

        // Only the single verified occurrence is replaced; the rest of the text is copied
        // unchanged around it.
        var editedContent = content[..firstIndex] + newText + content[(firstIndex + oldText.Length)..];

        try
        {
            // The file is overwritten in place, so a failure partway through the write can leave
            // it partly written.
            await File.WriteAllTextAsync(fullPath, editedContent, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return ToolExecutionResult.Failed($"Could not write '{path}': {WorkspacePath.DescribeFileSystemError(ex)}");
        }

        return ToolExecutionResult.Ok($"Edited {path}.");
    }
}
