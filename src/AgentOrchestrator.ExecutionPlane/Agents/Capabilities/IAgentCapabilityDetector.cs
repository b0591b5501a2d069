namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>Finds out which agents this machine can run now.</summary>
public interface IAgentCapabilityDetector
{
    Task<NodeCapabilitySnapshot> DetectAsync(CancellationToken cancellationToken);
}
