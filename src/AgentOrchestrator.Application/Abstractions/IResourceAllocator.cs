/*
 * Contract for giving an execution one resource chosen from caller-supplied candidate ids, and for
 * giving it back either by allocation id or by execution id.
 */
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Orchestration entry point for single-use execution resource allocation
/// (<c>docs/04</c> "Execution Isolation and Security Boundary").
/// </summary>
public interface IResourceAllocator
{
    Task<Result<ResourceAllocation>> AllocateAsync(
        Guid organizationId,
        Guid executionId,
        IReadOnlyList<Guid> candidateResourceIds,
        CancellationToken cancellationToken = default);

    Task<Result> ReleaseAsync(
        Guid allocationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ReleaseAsync, this result also carries a bool value alongside success or failure.
    /// </summary>
    Task<Result<bool>> ReleaseForExecutionAsync(
        Guid executionId,
        CancellationToken cancellationToken = default);
}
