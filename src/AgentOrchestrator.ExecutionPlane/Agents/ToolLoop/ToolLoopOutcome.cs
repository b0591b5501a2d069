namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

public enum ToolLoopOutcome
{
    Completed,
    BudgetExceeded,
    ModelError,
    Cancelled,
}
