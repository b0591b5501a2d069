namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>How a process run ended. <see cref="Exited"/> is the default value.</summary>
public enum ProcessCompletionKind
{
    Exited = 0,
    Cancelled,
    TimedOut,
    StartFailed,
}
