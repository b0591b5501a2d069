namespace AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;

using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>Settings for launching the GitHub Copilot CLI; the command builder validates them.</summary>
public sealed class CopilotCliOptions : ICliAgentOptions
{
    /// <summary>Executable resolved on PATH, or a path to <c>copilot</c>.</summary>
    public string ExecutablePath { get; set; } = "copilot";

    /// <summary>Default model; a per-execution model takes precedence. Null uses the CLI's default.</summary>
    public string? Model { get; set; }

    /// <summary>Extra CLI arguments; protected flags are refused.</summary>
    public IReadOnlyList<string> AdditionalArguments { get; set; } = [];

    /// <summary>Upper bound on one stdout JSONL line (4 MiB).</summary>
    public int MaxJsonLineBytes { get; set; } = 4 * 1024 * 1024;

    int ICliAgentOptions.MaxLineBytes => MaxJsonLineBytes;

    /// <summary>When true, keeps sanitized per-run metadata on the agent's <c>Captures</c>. Default off.</summary>
    public bool CaptureDiagnostics { get; set; }
}
