using System.Runtime.InteropServices;
using System.Text;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>
/// Execute an arbitrary shell command in the workspace and return its output. This is the
/// tool-loop's general-purpose execution tool: invoking it advances execution without completing
/// the job — the command result goes back to the model. One call can run a test, an install, a
/// code run, or any other process — no per-purpose tool name.
/// </summary>
/// <remarks>
/// Runs through <see cref="IProcessExecutor"/> so the command is a supervised, attributable
/// execution (stdout/stderr captured, exit code honored, timeout enforced) rather than fire-and-
/// forget. The shell is <c>/bin/sh -c</c> on Unix and <c>cmd.exe /c</c> on Windows, with the
/// working directory set to the workspace root. stdout and stderr are buffered separately (each
/// bounded by the configured output cap) and returned as a single text payload.
/// </remarks>
public sealed class BashExecTool : IWorkspaceTool
{
    /// <summary>Cap on buffered command output per stream (stdout, stderr) to keep a model payload bounded.</summary>
    public const int DefaultMaxOutputChars = 64 * 1024;

    /// <summary>Default per-command timeout when the tool call doesn't specify one.</summary>
    public const int DefaultTimeoutSeconds = 120;

    private readonly IProcessExecutor _processExecutor;
    private readonly int _maxOutputChars;

    public BashExecTool(IProcessExecutor processExecutor, int maxOutputChars = DefaultMaxOutputChars)
    {
        _processExecutor = processExecutor ?? throw new ArgumentNullException(nameof(processExecutor));
        ArgumentOutOfRangeException.ThrowIfLessThan(maxOutputChars, 1, nameof(maxOutputChars));
        _maxOutputChars = maxOutputChars;
    }

    public string Name => "bash_exec";

    public async Task<ToolExecutionResult> ExecuteAsync(
        string argumentsJson,
        WorkspaceToolContext workspace,
        CancellationToken cancellationToken = default)
    {
        string? command;
        // Any timeout_seconds that is missing, not a number, not an Int32, zero or negative falls
        // back to this default rather than failing the call.
        int timeoutSeconds = DefaultTimeoutSeconds;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(argumentsJson);
            var root = document.RootElement;
            // A non-string "command" makes GetString throw InvalidOperationException, which the
            // catch below turns into a tool fault.
            command = root.TryGetProperty("command", out var commandProp) ? commandProp.GetString() : null;
            if (root.TryGetProperty("timeout_seconds", out var timeoutProp)
                && timeoutProp.ValueKind == System.Text.Json.JsonValueKind.Number
                && timeoutProp.TryGetInt32(out var parsed)
                && parsed > 0)
            {
                timeoutSeconds = parsed;
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            return ToolExecutionResult.Failed($"Invalid arguments JSON: {ex.Message}");
        }

        // Whitespace-only commands are refused before a shell is started, so an empty command
        // never reaches the executor.
        if (string.IsNullOrWhiteSpace(command))
        {
            return ToolExecutionResult.Failed("command must not be empty.");
        }

        var definition = BuildProcessDefinition(command, workspace.WorkingDirectory, timeoutSeconds);
        var buffer = new BufferingProcessObserver(_maxOutputChars);
        // Cancellation is passed to the executor rather than thrown here; a cancelled run comes
        // back as ProcessCompletionKind.Cancelled and still builds output.
        var result = await _processExecutor.ExecuteAsync(definition, buffer, cancellationToken).ConfigureAwait(false);
        var output = buffer.BuildOutput(result);

        // Timeout and start failure count as tool faults because the command produced no verdict
        // of its own; only a real exit status is treated as the command's report.
        return result.Completion switch
        {
            ProcessCompletionKind.Exited when result.ExitCode == 0 => ToolExecutionResult.Ok(output),
            // A nonzero exit is the command *reporting* a failure (e.g. a test suite failing) — the
            // attempt and its output were both recorded, so this is NOT a tool-loop fault.
            ProcessCompletionKind.Exited => ToolExecutionResult.CommandFailed(output),
            // Cancelled is neutral: it is neither a tool-loop fault nor the command reporting
            // failure, so group it with the command-side outcome rather than as ToolFault.
            ProcessCompletionKind.Cancelled => ToolExecutionResult.CommandFailed(output),
            ProcessCompletionKind.TimedOut => ToolExecutionResult.Failed(output, $"command timed out after {timeoutSeconds}s"),
            ProcessCompletionKind.StartFailed => ToolExecutionResult.Failed(output, "command failed to start"),
            _ => ToolExecutionResult.Failed(output, $"unexpected completion: {result.Completion}"),
        };
    }

    private static ProcessDefinition BuildProcessDefinition(string command, string workspaceRoot, int timeoutSeconds)
    {
        // The whole command goes in as one argument after /c or -c, so the shell, not this code,
        // splits and interprets it.
        var (fileName, args) = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ("cmd.exe", new List<string> { "/c", command })
            : ("/bin/sh", new List<string> { "-c", command });

        return new ProcessDefinition(
            Executable: fileName,
            Arguments: args,
            WorkingDirectory: workspaceRoot,
            EnvironmentVariables: null,
            Timeout: TimeSpan.FromSeconds(timeoutSeconds));
    }

    /// <summary>
    /// Buffers stdout and stderr separately (so each can be labeled in the model payload), each
    /// bounded to the character budget. Overflow is silently dropped — the tool already caps what
    /// goes back into the model loop.
    /// </summary>
    private sealed class BufferingProcessObserver : IProcessObserver
    {
        private readonly int _maxChars;
        private readonly StringBuilder _stdout = new();
        private readonly StringBuilder _stderr = new();
        /// <summary>
        /// One lock guards both buffers, because stdout and stderr callbacks may arrive on
        /// different threads and BuildOutput reads both.
        /// </summary>
        private readonly object _gate = new();

        public BufferingProcessObserver(int maxChars) => _maxChars = maxChars;

        public Task OnStartedAsync(ProcessStartedNotification notification, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public Task OnStdoutAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default)
        {
            Append(_stdout, chunk.Text);
            return Task.CompletedTask;
        }

        public Task OnStderrAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default)
        {
            Append(_stderr, chunk.Text);
            return Task.CompletedTask;
        }

        public Task OnCompletedAsync(ProcessCompletedNotification notification, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        private void Append(StringBuilder target, string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            lock (_gate)
            {
                // Once a stream hits the cap, later chunks are dropped whole; only the chunk that
                // crosses the cap is cut. With a cap of 10, 8 chars then 5 chars keeps 10.
                if (target.Length >= _maxChars)
                {
                    return;
                }

                target.Append(text);
                if (target.Length > _maxChars)
                {
                    // Trimming by Length counts UTF-16 chars, so the cut can split a surrogate
                    // pair at the boundary.
                    target.Length = _maxChars;
                }
            }
        }

        public string BuildOutput(ProcessExecutionResult result)
        {
            string stdoutSnapshot;
            string stderrSnapshot;
            lock (_gate)
            {
                stdoutSnapshot = _stdout.ToString();
                stderrSnapshot = _stderr.ToString();
            }

            var sections = new List<string>();
            // An empty stream gets no section at all, so a silent command yields just the
            // completion line.
            if (stdoutSnapshot.Length > 0)
            {
                sections.Add($"stdout:\n{stdoutSnapshot}");
            }

            if (stderrSnapshot.Length > 0)
            {
                sections.Add($"stderr:\n{stderrSnapshot}");
            }

            // The completion line is always appended last, so output is never empty even when both
            // streams were.
            sections.Add(result.Completion switch
            {
                ProcessCompletionKind.Exited => $"exit code: {result.ExitCode}",
                ProcessCompletionKind.TimedOut => "command timed out.",
                ProcessCompletionKind.StartFailed => $"command failed to start: {result.ErrorMessage}",
                ProcessCompletionKind.Cancelled => "command was cancelled.",
                _ => $"unexpected completion: {result.Completion}",
            });

            return string.Join("\n\n", sections);
        }
    }
}
