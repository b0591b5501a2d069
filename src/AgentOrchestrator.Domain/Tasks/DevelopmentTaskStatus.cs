/*
 * Lifecycle states of a development task, from draft through completed, failed, or cancelled.
 */
namespace AgentOrchestrator.Domain.Tasks;

public enum DevelopmentTaskStatus
{
    Draft = 0,
    Ready = 1,
    InProgress = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5,
}
