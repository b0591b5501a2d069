namespace AgentOrchestrator.ExecutionPlane.Scheduling;

/// <summary>
/// Tells whether the node is coordinating anything, and lets a holder stop new claims (for example
/// before an update).
/// </summary>
public interface IExecutionIdleSignal
{
    bool IsIdle { get; }

    IDisposable SuspendClaiming();
}
