namespace AgentOrchestrator.ExecutionPlane.Agents.Codex;

/// <summary>What one Codex JSONL stdout line was.</summary>
public enum CodexEventKind
{
    Unknown,
    Ignored,
    Malformed,
    System,
    Assistant,
    Tool,
    Result,
}
