namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>One parsed Cursor CLI stdout line (never the normalized agent event bus).</summary>
public sealed class CursorCliStreamEvent : ICliStreamEvent
{
    public required CursorCliEventKind Kind { get; init; }
    public string? Type { get; init; }
    public string? Subtype { get; init; }
    public string? MessageText { get; init; }
    public AgentMessageKind? MessageKind { get; init; }
    public string? ProgressText { get; init; }
    public CursorCliTerminalResult? TerminalResult { get; init; }

    /// <summary>Redaction-safe diagnostic code (no raw provider stdout).</summary>
    public string? Diagnostic { get; init; }
}
