namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>Checks whether one agent can run on this machine, and how it would authenticate.</summary>
public interface IAgentCapabilityProbe
{
    string AgentKey { get; }

    Task<AgentCapabilityProbeResult> ProbeAsync(CancellationToken cancellationToken);
}
