/*
 * Models one execution's leased hold on an agent resource, plus the enums the agents domain
 * shares. An allocation starts Active through CreateActive or Register and may have its timestamps
 * restamped by StampAcquireLease. ApplyRenew extends it while the caller presents the current
 * LeaseToken, and Release or the fenced ReleaseWithToken ends it. Bad input to the factories and
 * the stamp throws. Renew and release failures come back as Result values with codes such as
 * lease_fenced and lease_expired. Nothing shown moves a Released row back to Active.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Agents;

/// <summary>
/// Lifecycle states — ADR-040 §1. Only <c>Active→Released</c> is reachable.
/// </summary>
public enum ResourceAllocationStatus
{
    Active = 0,
    Released = 1,
}

/// <summary>
/// AgentResource's compliance checks treat Subscription specially: certain agent keys in this mode
/// need an owner or a pooled service account.
/// </summary>
public enum AgentAccessMode
{
    Subscription = 0,
    Api = 1,
}

public enum AgentExecutionMode
{
    ReadOnly = 0,
    Standard = 1,
    Unattended = 2,
}

/// <summary>
/// Release checks this with Enum.IsDefined, so an integer cast outside Normal and Expired is
/// refused rather than stored.
/// </summary>
public enum ResourceAllocationReleaseReason { Normal, Expired }

public sealed class ResourceAllocation : Entity
{
    #pragma warning disable CS8618
    private ResourceAllocation() { }
    #pragma warning restore CS8618

    public required Guid OrganizationId { get; init; }

    public required Guid AgentResourceId { get; init; }

    public required Guid ExecutionId { get; init; }

    public ResourceAllocationStatus Status { get; private set; }

    public DateTimeOffset AllocatedAt { get; private set; }

    /// <summary>Per-acquire fencing token (GUID) — ADR-040 §7.</summary>
    public Guid LeaseToken { get; private set; }

    public DateTimeOffset LeaseExpiresAt { get; private set; }

    public DateTimeOffset? LastHeartbeatAt { get; private set; }

    public DateTimeOffset? ReleasedAt { get; private set; }

    public ResourceAllocationReleaseReason? ReleaseReason { get; private set; }

    /// <summary>
    /// Stamp AvailabilityEngine third-pass acquire: Active lease.
    /// </summary>
    public static ResourceAllocation CreateActive(
        Guid organizationId,
        Guid agentResourceId,
        Guid executionId,
        DateTimeOffset leaseExpiresAt,
        DateTimeOffset? allocatedAt = null,
        Guid? leaseToken = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (agentResourceId == Guid.Empty) throw new ArgumentException("AgentResourceId is required.", nameof(agentResourceId));
        if (executionId == Guid.Empty) throw new ArgumentException("ExecutionId is required.", nameof(executionId));
        // The default DateTimeOffset counts as not supplied, so a lease must have a real expiry.
        if (leaseExpiresAt == default) throw new ArgumentException("LeaseExpiresAt is required.", nameof(leaseExpiresAt));
        // An explicit empty token is refused; passing null instead makes the method generate a
        // fresh token below.
        if (leaseToken is { } lease && lease == Guid.Empty) throw new ArgumentException("LeaseToken must be null or a non-empty id.", nameof(leaseToken));

        // The resolved time is also written to CreatedAt, so the two timestamps start out equal.
        var resolvedAllocatedAt = allocatedAt ?? DateTimeOffset.UtcNow;
        var resolvedLeaseToken = leaseToken ?? Guid.NewGuid();

        if (resolvedLeaseToken == Guid.Empty) throw new ArgumentException("LeaseToken must be a non-empty id.", nameof(leaseToken));

        return new ResourceAllocation
        {
            OrganizationId = organizationId,
            AgentResourceId = agentResourceId,
            ExecutionId = executionId,
            Status = ResourceAllocationStatus.Active,
            AllocatedAt = resolvedAllocatedAt,
            CreatedAt = resolvedAllocatedAt,
            LeaseToken = resolvedLeaseToken,
            LeaseExpiresAt = leaseExpiresAt,
            LastHeartbeatAt = null,
            ReleasedAt = null,
            ReleaseReason = null,
        };
    }

    /// <summary>
    /// Creates an Active allocation with a caller-assigned id, such as one rebuilt from a claim.
    /// </summary>
    public static ResourceAllocation Register(
        Guid id,
        Guid organizationId,
        Guid agentResourceId,
        Guid executionId,
        DateTimeOffset leaseExpiresAt,
        Guid leaseToken)
    {
        if (id == Guid.Empty) throw new ArgumentException("Allocation id is required.", nameof(id));

        // The caller's token is passed through, so a rebuilt allocation keeps the fencing token it
        // was issued; AllocatedAt falls back to the current UTC time.
        var allocation = CreateActive(organizationId, agentResourceId, executionId, leaseExpiresAt, leaseToken: leaseToken);
        allocation.Id = id;
        return allocation;
    }

    /// <summary>
    /// The comparison is strict, so a lease expiring exactly at clockNow already counts as invalid.
    /// </summary>
    public bool IsLeaseValidAt(DateTimeOffset clockNow) =>
        Status == ResourceAllocationStatus.Active && LeaseExpiresAt > clockNow;

    /// <summary>
    /// Authoritative lease stamp after acquire CAS — matches persisted <c>DateTimeOffset.UtcNow</c>
    /// from <c>AvailabilityEngine</c> without perturbing in-memory <c>CreateActive</c> tests.
    /// </summary>
    public void StampAcquireLease(DateTimeOffset acquiredAt, DateTimeOffset leaseExpiresAt)
    {
        // Only live leases are restamped; a Released row keeps its recorded times.
        if (Status != ResourceAllocationStatus.Active)
        {
            throw new InvalidOperationException("Only Active allocations can receive acquire lease stamps.");
        }

        // An expiry equal to or before the acquire time would give a lease that is invalid from
        // the start.
        if (leaseExpiresAt <= acquiredAt)
        {
            throw new ArgumentException("LeaseExpiresAt must be after AcquiredAt.", nameof(leaseExpiresAt));
        }

        AllocatedAt = acquiredAt;
        CreatedAt = acquiredAt;
        LeaseExpiresAt = leaseExpiresAt;
        // The stamp starts a fresh lease, so any earlier heartbeat is cleared.
        LastHeartbeatAt = null;
    }

    public Result ApplyRenew(Guid expectedLeaseToken, DateTimeOffset clockNow, TimeSpan extendBy)
    {
        // Checks run in a fixed order: argument, status, token, then expiry. For example, a stale
        // token on an expired lease reports lease_fenced, not lease_expired.
        if (extendBy <= TimeSpan.Zero)
        {
            return Result.Failure(DomainError.Validation("ExtendBy must be greater than zero."));
        }

        if (Status != ResourceAllocationStatus.Active)
        {
            return Result.Failure(new DomainError("lease_not_active", "Allocation is not Active."));
        }

        if (LeaseToken != expectedLeaseToken)
        {
            return Result.Failure(new DomainError("lease_fenced", "Lease token does not match the current allocation owner."));
        }

        // Even the correct token cannot revive a lapsed lease; the holder must acquire again.
        if (LeaseExpiresAt <= clockNow)
        {
            return Result.Failure(new DomainError("lease_expired", "Allocation lease has expired."));
        }

        // The new expiry counts from clockNow, not from the old expiry. Renewing at 10:00 with 5
        // minutes gives 10:05 whether the old expiry was 10:01 or 10:04, so early renewals do not
        // build up extra time.
        LeaseExpiresAt = clockNow.Add(extendBy);
        LastHeartbeatAt = clockNow;
        return Result.Success();
    }

    public Result Release(
        ResourceAllocationReleaseReason reason = ResourceAllocationReleaseReason.Normal,
        DateTimeOffset? releasedAt = null)
    {
        // Releasing twice succeeds without changing the first ReleasedAt or ReleaseReason.
        if (Status == ResourceAllocationStatus.Released)
        {
            return Result.Success();
        }

        // With only two statuses, this branch is reached only for a Status value outside the enum.
        if (Status != ResourceAllocationStatus.Active)
        {
            return Result.Failure(DomainError.Conflict($"Cannot release allocation in status '{Status}'."));
        }

        if (!Enum.IsDefined(typeof(ResourceAllocationReleaseReason), reason))
        {
            return Result.Failure(DomainError.Validation($"Unknown release reason '{reason}'."));
        }

        Status = ResourceAllocationStatus.Released;
        // With no explicit time, the current UTC time is recorded.
        ReleasedAt = releasedAt ?? DateTimeOffset.UtcNow;
        ReleaseReason = reason;
        return Result.Success();
    }

    /// <summary>
    /// Fenced terminal release. Matching token on Active row releases; matching token on
    /// already-Released row is an idempotent no-op; stale token or lease expiry is refused as
    /// <c>lease_fenced</c>/<c>lease_expired</c>.
    /// </summary>
    public Result ReleaseWithToken(
        Guid leaseToken,
        DateTimeOffset clockNow,
        ResourceAllocationReleaseReason reason = ResourceAllocationReleaseReason.Normal,
        DateTimeOffset? releasedAt = null)
    {
        // An empty token is refused before any comparison, so it can never match a row.
        if (leaseToken == Guid.Empty)
        {
            return Result.Failure(DomainError.Validation("LeaseToken is required."));
        }

        // On a Released row, a retry with the matching token is a no-op success and a different
        // token is fenced; expiry is not checked here.
        if (Status == ResourceAllocationStatus.Released)
        {
            if (LeaseToken != leaseToken)
            {
                return Result.Failure(new DomainError("lease_fenced", "Lease token does not match the current allocation owner."));
            }

            return Result.Success();
        }

        if (LeaseToken != leaseToken)
        {
            return Result.Failure(new DomainError("lease_fenced", "Lease token does not match the current allocation owner."));
        }

        // This expiry check applies only to Active rows, so the holder cannot release a lapsed
        // lease through this path.
        if (LeaseExpiresAt <= clockNow)
        {
            return Result.Failure(new DomainError("lease_expired", "Allocation lease has expired."));
        }

        // The release time falls back to clockNow, so a caller's injected clock is used in place
        // of the wall clock.
        return Release(reason, releasedAt ?? clockNow);
    }
}
