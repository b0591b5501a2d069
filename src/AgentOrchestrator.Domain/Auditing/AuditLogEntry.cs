using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Auditing;

/// <summary>
/// Adds no state beyond what Entity carries.
/// </summary>
public sealed class AuditLogEntry : Entity
{
}
