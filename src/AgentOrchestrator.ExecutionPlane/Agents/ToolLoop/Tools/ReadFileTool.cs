/*
 * Reads a text file for the model: the JSON "path" argument is resolved through the workspace
 * context, which rejects absolute, escaping or symlink-traversing paths, then at most a fixed byte
 * budget is read and decoded as UTF-8. Every problem, from bad JSON to a missing or unreadable
 * file, comes back as a Failed result rather than an exception.
 */
using System.Text;
using System.Text.Json;

namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>Read a text file inside the workspace and return its content to the model.</summary>
public sealed class ReadFileTool : IWorkspaceTool
{
    public const int DefaultMaxReadBytes = 256 * 1024;

    private readonly int _maxReadBytes;

    public ReadFileTool(int maxReadBytes = DefaultMaxReadBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxReadBytes, 1, nameof(maxReadBytes));
        _maxReadBytes = maxReadBytes;
    }

    public string Name => "read_file";

    public async Task<ToolExecutionResult> ExecuteAsync(
        string argumentsJson,
        WorkspaceToolContext workspace,
        CancellationToken cancellationToken = default)
    {
        string? path;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            path = document.RootElement.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return ToolExecutionResult.Failed($"Invalid arguments JSON: {ex.Message}");
        }

        if (!workspace.TryResolvePath(path, out var fullPath, out var error))
        {
            return ToolExecutionResult.Failed(error);
        }

        // File.Exists is false for a directory too, so a directory path is reported as "File not
        // found".
        if (!File.Exists(fullPath))
        {
            return ToolExecutionResult.Failed($"File not found: {path}");
        }

        byte[] bytes;
        int bytesRead = 0;
        try
        {
            // The buffer is one byte larger than the budget so that end of file can be told apart
            // from more data. With the 262144-byte default, a file of exactly 262144 bytes is not
            // marked truncated, while reading 262145 bytes is.
            bytes = new byte[_maxReadBytes + 1];
            await using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // ReadAsync may return fewer bytes than requested, so the loop keeps reading until the
            // buffer is full or a zero-byte read signals end of file.
            while (bytesRead < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(bytesRead), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                bytesRead += read;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return ToolExecutionResult.Failed($"Could not read '{path}': {WorkspacePath.DescribeFileSystemError(ex)}");
        }

        var truncated = bytesRead > _maxReadBytes;
        var countToDecode = Math.Min(bytesRead, _maxReadBytes);
        // A cut at the byte limit can split a multi-byte UTF-8 sequence. GetString turns the
        // partial bytes into a replacement character instead of throwing.
        var text = Encoding.UTF8.GetString(bytes, 0, countToDecode);
        return ToolExecutionResult.Ok(
            truncated ? $"{text}\n…(truncated, showing first {_maxReadBytes} bytes)" : text);
    }
}
