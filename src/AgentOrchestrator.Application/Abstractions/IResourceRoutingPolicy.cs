/*
 * Reduces routing candidates to a read-only, ordered list of Guid ids, with nothing awaited.
 */
using System.Collections.Generic;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Composite routing ordering policy.</summary>
public interface IResourceRoutingPolicy
{
    IReadOnlyList<Guid> Order(IReadOnlyList<AgentResourceRoutingCandidate> candidates);
}
