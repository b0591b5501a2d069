namespace AgentOrchestrator.ExecutionPlane.Agents;

public enum AgentCompletionStatus
{
    Succeeded,
    Failed,
    Cancelled,
}
