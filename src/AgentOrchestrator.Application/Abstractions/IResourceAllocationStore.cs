using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Persistence contract for execution resource allocations; acquisition, renewal, validation and
/// release all go through lease tokens so a stale holder cannot act on a lease it no longer owns.
/// </summary>
public interface IResourceAllocationStore
{
    /// <summary>
    /// Returns null when no allocation exists with this id.
    /// </summary>
    Task<ResourceAllocation?> GetByIdAsync(
        Guid allocationId, CancellationToken cancellationToken = default);

    /// <summary>Returns the single active allocation holding the resource, if any.</summary>
    Task<ResourceAllocation?> FindActiveByResourceAsync(
        Guid agentResourceId, CancellationToken cancellationToken = default);

    /// <summary>Returns the execution's single active allocation, if any.</summary>
    Task<ResourceAllocation?> FindActiveByExecutionAsync(
        Guid executionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists a fresh allocation atomically: after any sweep of already-expired leases,
    /// there may be no active allocation on the resource (<c>ResourceInUse</c>), or on the
    /// execution (<c>ExecutionInUse</c>). Expired allocations are marked
    /// <c>RecoveryPending</c> rather than deleted.
    /// </summary>
    Task<Result<ResourceAllocation>> TryAcquireAsync(
        ResourceAllocation allocation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extends an active allocation's lease when the supplied lease token matches
    /// and the lease has not expired at store time.
    /// </summary>
    Task<Result<ResourceAllocation>> RenewAsync(
        Guid allocationId, Guid leaseToken, TimeSpan extendBy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the supplied lease token against the persisted allocation and its
    /// <c>LeaseExpiresAt</c> without extending the lease.
    /// </summary>
    Task<Result<ResourceAllocation>> ValidateLeaseAsync(
        Guid allocationId, Guid leaseToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases an allocation by id, presenting its lease token.
    /// </summary>
    Task<Result> ReleaseAsync(
        Guid allocationId, Guid leaseToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Up to <paramref name="batchSize"/> allocations whose lease has lapsed get
    /// <c>RecoveryPending</c> atomically and are returned as transitioned — the
    /// cloud-wake recovery entry point (<c>docs/04</c> "cloud wake-up recovery").
    /// </summary>
    Task<IReadOnlyList<ResourceAllocation>> RecoverExpiredBatchAsync(
        int batchSize, CancellationToken cancellationToken = default);
}
