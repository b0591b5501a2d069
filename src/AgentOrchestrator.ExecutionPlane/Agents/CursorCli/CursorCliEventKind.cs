namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

/// <summary>What one Cursor CLI stream-json stdout line was.</summary>
public enum CursorCliEventKind
{
    Unknown,
    Ignored,
    Malformed,
    System,
    Assistant,
    Tool,
    Result,
}
