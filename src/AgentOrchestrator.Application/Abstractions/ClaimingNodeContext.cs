namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Per-scope context of the node claiming executions; one instance per DI scope.
/// </summary>
public sealed class ClaimingNodeContext
{
}
