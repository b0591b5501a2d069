namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// How fresh a node's capability report must be for the run-launch catalog to advertise the
/// node's Agents. The window drops nodes that went away without unregistering.
/// </summary>
public static class NodeCapabilityFreshness
{
    /// <summary>The window after which a silent node stops being advertised.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
}
