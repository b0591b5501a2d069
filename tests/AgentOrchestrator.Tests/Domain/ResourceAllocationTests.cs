/*
 * Checks the lease rules of a resource allocation against a fixed clock. Renewing and releasing
 * are both fenced by the lease token: a call with any other token gets "lease_fenced", and an
 * expired lease gets "lease_expired". Releasing again as the holder succeeds, but renewing after
 * release fails with "lease_not_active".
 */
using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Tests.Domain;

public class ResourceAllocationTests
{
    /// <summary>
    /// A fixed instant keeps each expiry comparison exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The lease starts at Now and expires three minutes later.
    /// </summary>
    private static ResourceAllocation Active() =>
        ResourceAllocation.CreateActive(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Now.AddMinutes(3), Now);

    [Fact]
    public void Renew_extends_from_now_only_for_the_current_holder()
    {
        var allocation = Active();

        Assert.Equal("lease_fenced", allocation.ApplyRenew(Guid.NewGuid(), Now, TimeSpan.FromMinutes(5)).Error!.Code);
        // Renewing at Now for five minutes sets the expiry to Now plus 5, counted from the renew
        // time and not from the old expiry.
        Assert.True(allocation.ApplyRenew(allocation.LeaseToken, Now, TimeSpan.FromMinutes(5)).IsSuccess);
        Assert.Equal(Now.AddMinutes(5), allocation.LeaseExpiresAt);
        // At exactly the expiry instant the lease already counts as expired, so the bound is
        // exclusive.
        Assert.Equal("lease_expired", allocation.ApplyRenew(allocation.LeaseToken, Now.AddMinutes(5), TimeSpan.FromMinutes(5)).Error!.Code);
        Assert.False(allocation.IsLeaseValidAt(Now.AddMinutes(5)));
    }

    [Fact]
    public void Release_with_token_is_fenced_and_idempotent_for_the_holder()
    {
        var allocation = Active();

        Assert.Equal("lease_fenced", allocation.ReleaseWithToken(Guid.NewGuid(), Now).Error!.Code);
        // Releasing at Now plus 3, the original expiry, is too late for the same reason.
        Assert.Equal("lease_expired", allocation.ReleaseWithToken(allocation.LeaseToken, Now.AddMinutes(3)).Error!.Code);
        Assert.True(allocation.ReleaseWithToken(allocation.LeaseToken, Now).IsSuccess);
        Assert.Equal(ResourceAllocationStatus.Released, allocation.Status);
        Assert.Equal(Now, allocation.ReleasedAt);

        // A repeat release by the holder succeeds even an hour later, while a stranger's token is
        // still fenced.
        Assert.True(allocation.ReleaseWithToken(allocation.LeaseToken, Now.AddHours(1)).IsSuccess);
        Assert.Equal("lease_fenced", allocation.ReleaseWithToken(Guid.NewGuid(), Now).Error!.Code);
        Assert.Equal("lease_not_active", allocation.ApplyRenew(allocation.LeaseToken, Now, TimeSpan.FromMinutes(1)).Error!.Code);
    }
}
