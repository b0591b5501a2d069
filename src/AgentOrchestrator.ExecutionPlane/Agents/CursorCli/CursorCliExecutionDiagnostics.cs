namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>Runtime-only diagnostics of a Cursor CLI run; never persisted or emitted on the event bus.</summary>
public sealed class CursorCliExecutionDiagnostics
{
    public string? SessionId { get; init; }
    public bool? IsSuccess { get; init; }
    public int DenialCount { get; init; }
    public int? ProcessExitCode { get; init; }
    public ProcessCompletionKind? ProcessCompletion { get; init; }
    public IReadOnlyList<string> ParserDiagnostics { get; init; } = Array.Empty<string>();
}
