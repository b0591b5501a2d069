/*
 * Keeps resource allocations in memory in three maps: every allocation by id, plus two indexes
 * that point a resource id and an execution id at the allocation thought to be Active for it.
 * TryAcquireAsync checks the resource index first and then the execution index, releasing expired
 * leases on the way, and only then inserts and stamps a new lease. Renew, validate and release
 * look an allocation up by id and check it against its lease token, while RecoverExpiredBatchAsync
 * sweeps Active allocations whose leases have lapsed. Every method that changes state takes one
 * shared lock, and lookups drop index entries whose allocation is missing or no longer Active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>In-memory allocation store — exactly one Active allocation per AgentResource (fenced lease tokens).</summary>
public sealed class InMemoryResourceAllocationStore : IResourceAllocationStore
{
    /// <summary>
    /// Primary store: nothing here ever removes an entry, so released allocations stay and remain
    /// reachable by id and in SnapshotAll.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ResourceAllocation> _byId = new();
    /// <summary>
    /// Resource id to the id of its presumed Active allocation; the entry can be stale and is
    /// trusted only after its allocation in _byId is seen as Active.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _activeByResourceId = new();
    /// <summary>
    /// Execution id to the id of its presumed Active allocation, used to keep an execution from
    /// holding leases on two resources at once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _activeByExecutionId = new();
    /// <summary>
    /// Serialises the read-check-insert sequences across all three maps; each concurrent dictionary
    /// is only safe per call, so without this two acquires could both see a free resource.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeSpan _leaseDuration;
    private readonly Func<DateTimeOffset> _clock;

    public InMemoryResourceAllocationStore(TimeSpan? leaseDuration = null, Func<DateTimeOffset>? clock = null)
    {
        // A zero or negative duration would stamp an expiry at or before the acquisition time, so
        // it is refused at construction.
        _leaseDuration = leaseDuration ?? TemporaryLeaseDefaults.AcquireLeaseDuration;
        if (_leaseDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(leaseDuration), "LeaseDuration must be greater than zero.");
        }

        // Every expiry decision reads time through this delegate, so callers can supply their own
        // clock.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<ResourceAllocation?> GetByIdAsync(Guid allocationId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A plain read outside the lock; it returns null for an unknown id.
        _byId.TryGetValue(allocationId, out var allocation);
        return Task.FromResult(allocation);
    }

    public Task<ResourceAllocation?> FindActiveByResourceAsync(Guid agentResourceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // The lock is needed even for this read because the lookup may prune a stale index
            // entry.
            return Task.FromResult(FindActiveByResourceUnsafe(agentResourceId));
        }
    }

    public Task<ResourceAllocation?> FindActiveByExecutionAsync(Guid executionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            return Task.FromResult(FindActiveByExecutionUnsafe(executionId));
        }
    }

    public Task<Result<ResourceAllocation>> TryAcquireAsync(ResourceAllocation allocation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(allocation);
        cancellationToken.ThrowIfCancellationRequested();

        // Only an Active allocation can be acquired; other statuses are refused before the lock is
        // taken.
        if (allocation.Status != ResourceAllocationStatus.Active)
        {
            return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Validation("Only Active allocations can be acquired.")));
        }

        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // One timestamp serves every expiry check and the new lease in this call, so the
            // checks cannot disagree about the current time.
            var now = _clock();

            var existingByResource = FindActiveByResourceUnsafe(allocation.AgentResourceId);
            if (existingByResource is not null)
            {
                // Same execution and organization asking again: an expired lease is released and
                // replaced by the incoming allocation, and a valid one is returned as it is (the
                // incoming object is not stored). The failure below is reached only when the lease
                // has lapsed but releasing it failed.
                if (existingByResource.ExecutionId == allocation.ExecutionId && existingByResource.OrganizationId == allocation.OrganizationId)
                {
                    if (TryMarkReleasedExpiredUnsafe(existingByResource, now))
                    {
                        return Task.FromResult(InsertUnsafe(allocation, now));
                    }

                    if (existingByResource.IsLeaseValidAt(now))
                    {
                        return Task.FromResult(Result.Success(existingByResource));
                    }

                    return Task.FromResult(Result.Failure<ResourceAllocation>(ResourceAllocationErrors.ResourceHeldByOtherExecution()));
                }

                // A holder from another organization blocks the resource, and its lease expiry is
                // not checked on this path.
                if (existingByResource.OrganizationId != allocation.OrganizationId)
                {
                    return Task.FromResult(Result.Failure<ResourceAllocation>(ResourceAllocationErrors.ResourceHeldByOtherExecution()));
                }

                // Same organization but another execution: a still-valid lease blocks. An expired
                // one is released and acquisition continues. Example: E1 holds R until 10:00; at
                // 10:05 E2 asks, E1's allocation is released and its index entries cleared, and E2
                // goes on to the execution check.
                if (!TryMarkReleasedExpiredUnsafe(existingByResource, now) && existingByResource.IsLeaseValidAt(now))
                {
                    return Task.FromResult(Result.Failure<ResourceAllocation>(ResourceAllocationErrors.ResourceHeldByOtherExecution()));
                }
            }

            // Second check: the requesting execution must not already hold a live lease on any
            // resource.
            var existingByExecution = FindActiveByExecutionUnsafe(allocation.ExecutionId);
            if (existingByExecution is not null)
            {
                // Same resource under this execution: an expired lease is swapped for the new
                // allocation and a valid one is returned unchanged; otherwise it falls through to
                // insert.
                if (existingByExecution.AgentResourceId == allocation.AgentResourceId)
                {
                    if (TryMarkReleasedExpiredUnsafe(existingByExecution, now))
                    {
                        return Task.FromResult(InsertUnsafe(allocation, now));
                    }

                    if (existingByExecution.IsLeaseValidAt(now))
                    {
                        return Task.FromResult(Result.Success(existingByExecution));
                    }
                }
                else
                {
                    // A valid lease on a different resource refuses the request; an expired one is
                    // released first, and acquisition then goes on.
                    if (!TryMarkReleasedExpiredUnsafe(existingByExecution, now) && existingByExecution.IsLeaseValidAt(now))
                    {
                        return Task.FromResult(Result.Failure<ResourceAllocation>(ResourceAllocationErrors.ExecutionAlreadyAllocated()));
                    }
                }
            }

            return Task.FromResult(InsertUnsafe(allocation, now));
        }
    }

    public Task<Result<ResourceAllocation>> RenewAsync(
        Guid allocationId,
        Guid leaseToken,
        TimeSpan extendBy,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Arguments are checked before the lock, and bad input comes back as a Validation failure
        // rather than an exception.
        if (allocationId == Guid.Empty)
        {
            return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Validation("AllocationId is required.")));
        }

        if (leaseToken == Guid.Empty)
        {
            return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Validation("LeaseToken is required.")));
        }

        if (extendBy <= TimeSpan.Zero)
        {
            return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Validation("ExtendBy must be greater than zero.")));
        }

        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_byId.TryGetValue(allocationId, out var allocation))
            {
                return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.NotFound(nameof(ResourceAllocation), allocationId)));
            }

            // Expiry and heartbeat are saved so that a renew which fails yet still changed them
            // turns into an exception instead of a quiet failure result.
            var expires = allocation.LeaseExpiresAt;
            var heartbeat = allocation.LastHeartbeatAt;
            // The token check and the extension arithmetic happen inside ApplyRenew; the store
            // supplies only its own clock.
            var renew = allocation.ApplyRenew(leaseToken, _clock(), extendBy);
            if (renew.IsFailure)
            {
                if (allocation.LeaseExpiresAt != expires || allocation.LastHeartbeatAt != heartbeat)
                {
                    throw new InvalidOperationException("Failed renew mutated lease state.");
                }

                return Task.FromResult(Result.Failure<ResourceAllocation>(renew.Error));
            }

            return Task.FromResult(Result.Success(allocation));
        }
    }

    public Task<Result<ResourceAllocation>> ValidateLeaseAsync(
        Guid allocationId,
        Guid leaseToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (allocationId == Guid.Empty || leaseToken == Guid.Empty)
        {
            return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Validation("AllocationId and LeaseToken are required.")));
        }

        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_byId.TryGetValue(allocationId, out var allocation))
            {
                return Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.NotFound(nameof(ResourceAllocation), allocationId)));
            }

            // The check order decides which error comes back: a released allocation reports not
            // active even when its token matches, and a wrong token reports fenced even when the
            // lease has also expired.
            if (allocation.Status != ResourceAllocationStatus.Active)
            {
                return Task.FromResult(Result.Failure<ResourceAllocation>(ResourceAllocationErrors.LeaseNotActive("Allocation is not Active.")));
            }

            if (allocation.LeaseToken != leaseToken)
            {
                return Task.FromResult(Result.Failure<ResourceAllocation>(ResourceAllocationErrors.LeaseFenced("Lease token does not match the current allocation owner.")));
            }

            // The boundary instant counts as expired: a lease ending at 10:00:00, checked at
            // 10:00:00, fails. Validation only reports this and changes no state.
            if (allocation.LeaseExpiresAt <= _clock())
            {
                return Task.FromResult(Result.Failure<ResourceAllocation>(ResourceAllocationErrors.LeaseExpired("Allocation lease has expired.")));
            }

            return Task.FromResult(Result.Success(allocation));
        }
    }

    public Task<Result> ReleaseAsync(
        Guid allocationId,
        Guid leaseToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (allocationId == Guid.Empty)
        {
            return Task.FromResult(Result.Failure(DomainError.Validation("AllocationId is required.")));
        }

        if (leaseToken == Guid.Empty)
        {
            return Task.FromResult(Result.Failure(DomainError.Validation("LeaseToken is required.")));
        }

        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_byId.TryGetValue(allocationId, out var allocation))
            {
                return Task.FromResult(Result.Failure(DomainError.NotFound(nameof(ResourceAllocation), allocationId)));
            }

            // Token matching and the status change are done by ReleaseWithToken, and its failure
            // result is passed back unchanged.
            var releaseResult = allocation.ReleaseWithToken(
                leaseToken,
                _clock(),
                ResourceAllocationReleaseReason.Normal,
                releasedAt: null);

            if (releaseResult.IsFailure)
            {
                return Task.FromResult(releaseResult);
            }

            // The indexes are cleared only if the allocation actually ended up Released, so a
            // success that leaves another status keeps them.
            if (allocation.Status == ResourceAllocationStatus.Released)
            {
                ClearActiveIndexesUnsafe(allocation);
            }

            return Task.FromResult(Result.Success());
        }
    }

    public Task<IReadOnlyList<ResourceAllocation>> RecoverExpiredBatchAsync(int batchSize, CancellationToken cancellationToken = default)
    {
        // Unlike the other operations, a bad batch size throws instead of returning a failure
        // result.
        if (batchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(batchSize), "BatchSize must be greater than zero.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var now = _clock();
            var recovered = new List<ResourceAllocation>();

            // Picks the Active allocations whose lease is no longer valid, oldest expiry first, at
            // most batchSize of them. Example: five expired with batchSize 3 means the three
            // earliest are processed.
            foreach (var allocation in _byId.Values
                         .Where(a => a.Status == ResourceAllocationStatus.Active && !a.IsLeaseValidAt(now))
                         .OrderBy(a => a.LeaseExpiresAt)
                         .Take(batchSize))
            {
                // An allocation whose release fails is skipped, so the list can be shorter than
                // batchSize even when more expired allocations exist.
                if (TryMarkReleasedExpiredUnsafe(allocation, now))
                {
                    recovered.Add(allocation);
                }
            }

            return Task.FromResult<IReadOnlyList<ResourceAllocation>>(recovered);
        }
    }

    public int CountActive()
    {
        lock (_gate)
        {
            // Counts resource index entries; stale entries are pruned only by lookups, so the
            // count can include them until then.
            return _activeByResourceId.Count;
        }
    }

    public IReadOnlyCollection<ResourceAllocation> SnapshotAll()
    {
        lock (_gate)
        {
            // Copies every stored allocation into an array, released ones included.
            return _byId.Values.ToArray();
        }
    }

    public void Seed(ResourceAllocation allocation)
    {
        ArgumentNullException.ThrowIfNull(allocation);

        lock (_gate)
        {
            // A duplicate id throws. Unlike acquisition, seeding stamps no lease and checks for no
            // holder, and an Active seed overwrites both index entries.
            if (!_byId.TryAdd(allocation.Id, allocation))
            {
                throw new InvalidOperationException($"Allocation '{allocation.Id}' already exists.");
            }

            if (allocation.Status == ResourceAllocationStatus.Active)
            {
                _activeByResourceId[allocation.AgentResourceId] = allocation.Id;
                _activeByExecutionId[allocation.ExecutionId] = allocation.Id;
            }
        }
    }

    private Result<ResourceAllocation> InsertUnsafe(ResourceAllocation allocation, DateTimeOffset now)
    {
        // The lease runs from now for the configured duration; with a 30-second duration,
        // acquiring at 12:00:00 gives an expiry of 12:00:30.
        allocation.StampAcquireLease(now, now.Add(_leaseDuration));

        if (!_byId.TryAdd(allocation.Id, allocation))
        {
            return Result.Failure<ResourceAllocation>(DomainError.Conflict($"Allocation '{allocation.Id}' already exists."));
        }

        // The indexer overwrites any entry already held for this resource or execution, so the new
        // allocation becomes the one both indexes point to.
        _activeByResourceId[allocation.AgentResourceId] = allocation.Id;
        _activeByExecutionId[allocation.ExecutionId] = allocation.Id;
        return Result.Success(allocation);
    }

    private bool TryMarkReleasedExpiredUnsafe(ResourceAllocation allocation, DateTimeOffset now)
    {
        // Returns true only after moving an Active, expired allocation to Released and clearing
        // its index entries; it returns false for a non-Active or still-valid allocation, or when
        // Release fails.
        if (allocation.Status != ResourceAllocationStatus.Active || allocation.IsLeaseValidAt(now))
        {
            return false;
        }

        if (allocation.Release(ResourceAllocationReleaseReason.Expired, now).IsFailure)
        {
            return false;
        }

        ClearActiveIndexesUnsafe(allocation);
        return true;
    }

    private void ClearActiveIndexesUnsafe(ResourceAllocation allocation)
    {
        // Removes a key only while it still maps to this allocation's id, so an entry already
        // pointing at a newer allocation is left alone.
        _activeByResourceId.TryRemove(new KeyValuePair<Guid, Guid>(allocation.AgentResourceId, allocation.Id));
        _activeByExecutionId.TryRemove(new KeyValuePair<Guid, Guid>(allocation.ExecutionId, allocation.Id));
    }

    private ResourceAllocation? FindActiveByResourceUnsafe(Guid agentResourceId)
    {
        if (!_activeByResourceId.TryGetValue(agentResourceId, out var allocationId))
        {
            return null;
        }

        // Prunes lazily: an index entry whose allocation is missing or no longer Active is removed
        // and treated as no holder.
        if (!_byId.TryGetValue(allocationId, out var allocation) || allocation.Status != ResourceAllocationStatus.Active)
        {
            _activeByResourceId.TryRemove(agentResourceId, out _);
            return null;
        }

        return allocation;
    }

    private ResourceAllocation? FindActiveByExecutionUnsafe(Guid executionId)
    {
        if (!_activeByExecutionId.TryGetValue(executionId, out var allocationId))
        {
            return null;
        }

        // The same lazy pruning as the resource lookup, applied to the execution index.
        if (!_byId.TryGetValue(allocationId, out var allocation) || allocation.Status != ResourceAllocationStatus.Active)
        {
            _activeByExecutionId.TryRemove(executionId, out _);
            return null;
        }

        return allocation;
    }
}
