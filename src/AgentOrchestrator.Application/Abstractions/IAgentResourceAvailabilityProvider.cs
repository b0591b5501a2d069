/*
 * Declares a lookup that returns an availability snapshot for one agent resource, plus a
 * three-state availability status.
 */
using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Application.Abstractions;

public interface IAgentResourceAvailabilityProvider
{
    Task<AgentResourceAvailabilitySnapshot> GetAvailabilityAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default);
}

public enum AgentResourceAvailabilityStatus
{
    /// <summary>
    /// Because this is the zero value, an unset status reads as Unknown.
    /// </summary>
    Unknown = 0,
    Available = 1,
    Unavailable = 2,
}
