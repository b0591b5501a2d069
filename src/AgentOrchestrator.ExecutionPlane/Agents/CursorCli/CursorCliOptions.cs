namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// Settings for launching the Cursor CLI; the command builder validates them at build time, not
/// here.
/// </summary>
public sealed class CursorCliOptions : ICliAgentOptions
{
    /// <summary>
    /// Default bounded line length for stdout stream-json (4 MiB).
    /// </summary>
    public const int DefaultMaxJsonLineBytes = 4 * 1024 * 1024;

    /// <summary>Executable resolved on PATH, or an absolute/relative path to <c>cursor-agent</c>.</summary>
    public string ExecutablePath { get; init; } = "cursor-agent";

    /// <summary>
    /// Headless model slug or display name. Null uses the provider default. A non-empty
    /// per-execution <see cref="AgentOrchestrator.Domain.Agents.AgentExecutionSettings.Model"/>
    /// takes precedence over this configured default.
    /// </summary>
    public string? Model { get; init; }

    /// <summary>
    /// Cursor sandbox policy passed on governed invocations. Defaults to <c>enabled</c> — the
    /// safe floor. <c>disabled</c> is rejected; removing the sandbox goes through
    /// <see cref="AgentOrchestrator.Domain.Agents.AgentExecutionMode.Unattended"/> instead.
    /// </summary>
    public string SandboxMode { get; init; } = "enabled";

    /// <summary>Upper bound on a complete stdout/JSON line (4 MiB).</summary>
    public int MaxJsonLineBytes { get; init; } = DefaultMaxJsonLineBytes;

    /// <summary>
    /// Exposes the JSON line bound to the shared CLI base under its generic name.
    /// </summary>
    int ICliAgentOptions.MaxLineBytes => MaxJsonLineBytes;

    /// <summary>
    /// Optional extra CLI arguments; protected flags are refused.
    /// </summary>
    public IReadOnlyList<string> AdditionalArguments { get; init; } = [];

    /// <summary>
    /// When true, stores sanitized per-invocation metadata (session id, result
    /// success, denial count, parser diagnostics) on the agent instance for operators.
    /// Default off; never exposes assistant text. Diagnostics are meaningful only
    /// when the agent instance is reused across executions.
    /// </summary>
    public bool CaptureDiagnostics { get; init; }
}
