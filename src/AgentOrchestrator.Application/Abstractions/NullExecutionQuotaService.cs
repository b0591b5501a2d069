/*
 * Grants execution capacity to every organization and tier by returning success. The only other
 * outcome is a cancelled token, which throws synchronously.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Placeholder quota service until persistence is wired.
/// </summary>
public sealed class NullExecutionQuotaService : IExecutionQuotaService
{
    public Task<Result> EnsureCapacityAsync(Guid organizationId, OrganizationTier tier, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Result.Success());
    }
}
