namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>The members of a parsed CLI stream event that are forwarded to the agent observer.</summary>
public interface ICliStreamEvent
{
    string? Type { get; }

    string? MessageText { get; }

    AgentMessageKind? MessageKind { get; }

    string? ProgressText { get; }

    string? Diagnostic { get; }
}
