namespace AgentOrchestrator.LocalAgent;

/// <summary>Per-request headers with which the Control Plane checks this agent still owns an execution attempt.</summary>
internal static class ControlPlaneHeaders
{
    internal const string ExecutionLeaseId = "X-Execution-Lease-Id";
    internal const string ExecutionAttempt = "X-Execution-Attempt";
}
