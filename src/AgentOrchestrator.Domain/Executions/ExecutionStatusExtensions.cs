/*
 * Succeeded, Failed, Cancelled and TimedOut count as terminal; the nullable overload treats null
 * as not terminal.
 */
namespace AgentOrchestrator.Domain.Executions;

public static class ExecutionStatusExtensions
{
    public static bool IsTerminal(this ExecutionStatus status) =>
        status is ExecutionStatus.Succeeded or ExecutionStatus.Failed or ExecutionStatus.Cancelled or ExecutionStatus.TimedOut;

    public static bool IsTerminal(this ExecutionStatus? status) =>
        status is ExecutionStatus s && s.IsTerminal();
}
