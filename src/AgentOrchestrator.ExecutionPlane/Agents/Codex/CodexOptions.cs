namespace AgentOrchestrator.ExecutionPlane.Agents.Codex;

using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>Settings for launching the Codex CLI; the command builder validates them.</summary>
public sealed class CodexOptions : ICliAgentOptions
{
    /// <summary>Executable resolved on PATH, or a path to <c>codex</c>.</summary>
    public string ExecutablePath { get; set; } = "codex";

    /// <summary>Default model; a per-execution model takes precedence. Null uses the configured provider's default.</summary>
    public string? Model { get; set; }

    /// <summary>Extra <c>codex exec</c> arguments; protected flags are refused.</summary>
    public IReadOnlyList<string> AdditionalArguments { get; set; } = [];

    /// <summary>Upper bound on one stdout JSONL line (4 MiB).</summary>
    public int MaxOutputLineBytes { get; set; } = 4 * 1024 * 1024;

    int ICliAgentOptions.MaxLineBytes => MaxOutputLineBytes;

    /// <summary>When true, keeps sanitized per-run metadata on the agent's <c>Captures</c>. Default off.</summary>
    public bool CaptureDiagnostics { get; set; }
}
