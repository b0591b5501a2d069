/*
 * Lifecycle states of a workspace, from requested through ready, failed, or disposed.
 */
namespace AgentOrchestrator.Domain.Executions;

public enum WorkspaceStatus
{
    Requested = 0,
    Preparing = 1,
    Ready = 2,
    Failed = 3,
    Disposed = 4,
}
