/*
 * Append-only store for audit log entries; it declares no read members.
 */
using AgentOrchestrator.Domain.Auditing;

namespace AgentOrchestrator.Application.Abstractions;

public interface IAuditLogStore
{
    Task AppendAsync(AuditLogEntry entry, CancellationToken cancellationToken = default);
}
