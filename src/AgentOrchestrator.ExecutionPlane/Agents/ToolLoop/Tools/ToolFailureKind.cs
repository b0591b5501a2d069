namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

public enum ToolFailureKind
{
    None = 0,
    ToolFault,
    CommandReportedFailure,
}
