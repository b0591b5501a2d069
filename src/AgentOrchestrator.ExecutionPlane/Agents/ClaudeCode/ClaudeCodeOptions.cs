namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;

using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>Settings for launching the Claude Code CLI; the command builder validates them.</summary>
public sealed class ClaudeCodeOptions : ICliAgentOptions
{
    /// <summary>Executable resolved on PATH, or a path to <c>claude</c>.</summary>
    public string ExecutablePath { get; set; } = "claude";

    /// <summary>Default model (alias or full name); a per-execution model takes precedence. Null uses the CLI's default.</summary>
    public string? Model { get; set; }

    /// <summary>Extra CLI arguments; protected flags are refused.</summary>
    public IReadOnlyList<string> AdditionalArguments { get; set; } = [];

    /// <summary>Upper bound on one stdout stream-json line (4 MiB).</summary>
    public int MaxJsonLineBytes { get; set; } = 4 * 1024 * 1024;

    int ICliAgentOptions.MaxLineBytes => MaxJsonLineBytes;

    /// <summary>When true, keeps sanitized per-run metadata on the agent's <c>Captures</c>. Default off.</summary>
    public bool CaptureDiagnostics { get; set; }
}
