namespace AgentOrchestrator.Domain.Executions;

/// <summary>
/// Explicit values; append new kinds rather than renumber.
/// </summary>
public enum ExecutionNodeKind
{
    LocalDeveloper = 0,
    CompanyVm = 1,
    CloudWorker = 2,
}

/// <summary>
/// Explicit values; append new statuses rather than renumber.
/// </summary>
public enum ExecutionNodeStatus
{
    Offline = 0,
    Online = 1,
    Busy = 2,
    Draining = 3,
}
