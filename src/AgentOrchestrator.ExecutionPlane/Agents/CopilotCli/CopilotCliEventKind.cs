namespace AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;

/// <summary>What one Copilot CLI JSONL stdout line was.</summary>
public enum CopilotCliEventKind
{
    Unknown,
    Ignored,
    Malformed,
    System,
    Assistant,
    Tool,
    TurnEnd,
    Abort,
    Result,
}
