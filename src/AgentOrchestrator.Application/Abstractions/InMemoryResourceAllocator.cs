using AgentOrchestrator.Application.Observability;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Minimal in-memory allocator that assigns a candidate agent resource to an execution using
/// <see cref="IResourceAllocationStore"/> for concurrency control and
/// <see cref="IAgentResourceAvailabilityProvider"/> for a snapshot-based eligibility check.
/// </summary>
/// <remarks>
/// <para>
/// For correctness under concurrent dispatch, the durable <see cref="IResourceAllocationStore"/> is responsible
/// for enforcing the invariants that matter: at most one active allocation per resource
/// and at most one active allocation per execution. The in-memory allocator delegates those
/// decisions to the store and never tries to coordinate them in process memory.
/// </para>
/// <para>
/// Availability is sampled <strong>before</strong> <c>TryAcquire</c> <strong>only to skip</strong>
/// obviously unavailable hosts. Candidates are tried in the order the caller provided them.
/// </para>
/// </remarks>
public sealed class InMemoryResourceAllocator : IResourceAllocator
{
    private readonly IResourceAllocationStore _store;
    private readonly IExecutionCoordinationCatalog _catalog;
    private readonly IAgentResourceAvailabilityProvider _availability;

    public InMemoryResourceAllocator(
        IResourceAllocationStore store,
        IExecutionCoordinationCatalog catalog,
        IAgentResourceAvailabilityProvider availabilityProvider)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _availability = availabilityProvider ?? throw new ArgumentNullException(nameof(availabilityProvider));
    }

    public async Task<Result<ResourceAllocation>> AllocateAsync(
        Guid organizationId,
        Guid executionId,
        IReadOnlyList<Guid> candidateResourceIds,
        CancellationToken cancellationToken = default)
    {
        // Validation problems come back as failed results, while a null candidate list throws
        // below because it is a programming error rather than bad input.
        if (organizationId == Guid.Empty)
        {
            return Result.Failure<ResourceAllocation>(
                DomainError.Validation("OrganizationId is required."));
        }

        if (executionId == Guid.Empty)
        {
            return Result.Failure<ResourceAllocation>(
                DomainError.Validation("ExecutionId is required."));
        }

        ArgumentNullException.ThrowIfNull(candidateResourceIds);

        // An empty list fails with NoEligibleResource so callers treat it like "nothing available"
        // instead of a validation error.
        if (candidateResourceIds.Count == 0)
        {
            return Result.Failure<ResourceAllocation>(
                ResourceAllocationErrors.NoEligibleResource("No candidate resources were provided."));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // If this execution already owns an active allocation on one of the candidates,
        // re-acquire that same resource instead of picking another one.
        var existing = await _store.FindActiveByExecutionAsync(executionId, cancellationToken)
            .ConfigureAwait(false);

        if (existing is not null)
        {
            // An execution bound to another organization is reported as a conflict and never
            // re-acquired or moved across organizations.
            if (existing.OrganizationId != organizationId)
            {
                return Result.Failure<ResourceAllocation>(
                    DomainError.Conflict(
                        "Execution already holds an active allocation in a different organization."));
            }

            // Re-acquiring only applies when the held resource is still among the candidates;
            // otherwise the search below runs and the store decides whether a second allocation
            // for this execution is allowed.
            if (candidateResourceIds.Contains(existing.AgentResourceId))
            {
                // The lease is recomputed from now, so re-acquiring extends the hold rather than
                // keeping the old expiry.
                var lease = TemporaryLeaseDefaults.ExpiresAt(DateTimeOffset.UtcNow);
                var reAcquire = ResourceAllocation.CreateActive(
                    organizationId,
                    existing.AgentResourceId,
                    executionId,
                    lease);
                return await _store.TryAcquireAsync(reAcquire, cancellationToken).ConfigureAwait(false);
            }
        }

        // Deduplicate and drop empty ids while preserving the caller's ordering.
        var orderedCandidates = new List<Guid>(candidateResourceIds.Count);
        // Duplicates are removed so a resource that fails is not tried twice; the first occurrence
        // keeps its position.
        var seenCandidates = new HashSet<Guid>();
        foreach (var id in candidateResourceIds)
        {
            if (id == Guid.Empty)
            {
                continue;
            }

            if (seenCandidates.Add(id))
            {
                orderedCandidates.Add(id);
            }
        }

        if (orderedCandidates.Count == 0)
        {
            return Result.Failure<ResourceAllocation>(
                ResourceAllocationErrors.NoEligibleResource(
                    "No valid candidate resource ids were provided."));
        }

        foreach (var resourceId in orderedCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var resource = await _catalog.GetAgentResourceAsync(resourceId, cancellationToken)
                .ConfigureAwait(false);

            // A resource from another organization is skipped silently rather than reported, so a
            // mixed list can still succeed on its matching entries.
            if (resource is null || resource.OrganizationId != organizationId)
            {
                continue;
            }

            var availability = await _availability.GetAvailabilityAsync(resourceId, cancellationToken)
                .ConfigureAwait(false);

            // This check only skips hosts that look unavailable; the store's TryAcquire is still
            // the authority, since availability can change before the write.
            if (!AgentResourceEligibility.IsEligible(resource.IsEnabled, availability))
            {
                continue;
            }

            // One timestamp serves as both activation time and lease start, so the lease length is
            // measured exactly from activation.
            var now = DateTimeOffset.UtcNow;
            var lease = TemporaryLeaseDefaults.ExpiresAt(now);

            var allocation = ResourceAllocation.CreateActive(
                organizationId,
                resourceId,
                executionId,
                lease,
                allocatedAt: now);

            var acquired = await _store.TryAcquireAsync(allocation, cancellationToken).ConfigureAwait(false);

            if (acquired.IsSuccess)
            {
                return acquired;
            }

            // A concurrent caller advanced store state between our read and our write:
            // try the next candidate.
            if (acquired.Error?.Code == "allocation_conflict")
            {
                AgentOrchestratorMetrics.AllocationConflicts.Add(1);
                continue;
            }

            // These codes concern the execution rather than this resource, so trying other
            // candidates would not help and the failure is returned.
            if (acquired.Error?.Code is "execution_already_allocated" or "lease_expired")
            {
                return acquired;
            }

            // Re-check: maybe this execution finished a parallel allocation on this resource.
            var nowActive = await _store.FindActiveByResourceAsync(resourceId, cancellationToken)
                .ConfigureAwait(false);
            // Retry only when the resource's active holder is this same execution; a different
            // holder falls through to the per-candidate checks.
            if (nowActive is not null && nowActive.ExecutionId == executionId)
            {
                var retry = ResourceAllocation.CreateActive(
                    organizationId,
                    resourceId,
                    executionId,
                    TemporaryLeaseDefaults.ExpiresAt(DateTimeOffset.UtcNow));
                return await _store.TryAcquireAsync(retry, cancellationToken).ConfigureAwait(false);
            }

            // Per-candidate store conflict: try the next candidate.
            if (acquired.Error?.Code is "conflict" or "no_eligible_resource")
            {
                AgentOrchestratorMetrics.AllocationConflicts.Add(1);
                continue;
            }

            // Other failures: surface immediately.
            return acquired;
        }

        // Reached when every candidate was missing, foreign, ineligible or taken.
        return Result.Failure<ResourceAllocation>(
            ResourceAllocationErrors.NoEligibleResource("No eligible resource could be allocated."));
    }

    /// <summary>
    /// Release goes through the stored record so the caller never needs the lease token; an unknown
    /// id returns NotFound.
    /// </summary>
    public async Task<Result> ReleaseAsync(Guid allocationId, CancellationToken cancellationToken = default)
    {
        if (allocationId == Guid.Empty)
        {
            return Result.Failure(
                DomainError.Validation("AllocationId is required."));
        }

        // Public contract: release by allocation id. The store also needs the lease token,
        // so resolve the record first and delegate.
        var existing = await _store.GetByIdAsync(allocationId, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            return Result.Failure(
                DomainError.NotFound(nameof(ResourceAllocation), allocationId));
        }

        return await _store.ReleaseAsync(existing.Id, existing.LeaseToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<bool>> ReleaseForExecutionAsync(
        Guid executionId, CancellationToken cancellationToken = default)
    {
        if (executionId == Guid.Empty)
        {
            return Result.Failure<bool>(DomainError.Validation("ExecutionId is required."));
        }

        cancellationToken.ThrowIfCancellationRequested();

        var existing = await _store.FindActiveByExecutionAsync(executionId, cancellationToken).ConfigureAwait(false);
        // No active allocation is a success with false, so releasing twice is harmless for the
        // caller.
        if (existing is null)
        {
            return Result.Success(false);
        }

        var released = await _store.ReleaseAsync(existing.Id, existing.LeaseToken, cancellationToken)
            .ConfigureAwait(false);
        if (released.IsFailure)
        {
            return Result.Failure<bool>(released.Error);
        }

        return Result.Success(true);
    }
}
