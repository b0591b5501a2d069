using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Application.Abstractions;

public sealed class RoutingPolicyOptions
{
    public const string SectionName = "ResourceAllocation:Routing";

    /// <summary>
    /// When this is null, no access mode receives extra weight.
    /// </summary>
    public AgentAccessMode? PreferredAccessMode { get; set; }

    public int PreferredAccessModeWeight { get; set; } = 100;
}
