namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;

/// <summary>What one Claude Code stream-json stdout line was.</summary>
public enum ClaudeCodeEventKind
{
    Unknown,
    Ignored,
    Malformed,
    System,
    Assistant,
    Result,
}
