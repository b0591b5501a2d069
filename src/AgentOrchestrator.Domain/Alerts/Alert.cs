using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Alerts;

/// <summary>
/// Adds no state beyond what Entity carries.
/// </summary>
public sealed class Alert : Entity
{
}
