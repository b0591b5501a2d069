namespace AgentOrchestrator.ExecutionPlane.Agents;

public enum AgentMessageKind
{
    Assistant,
    Tool,
}
