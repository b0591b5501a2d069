/*
 * Tests lease-based resource allocation, recovery of expired leases, routing order and resource
 * selection against in-memory stores whose clock is a mutable field. Advancing that field moves
 * time forward inside a test, so expiry and renewal happen at exact, predictable instants. The
 * selection test combines an availability provider, the allocation store and a HostStore catalog,
 * then checks which resource each successive allocation takes and which events get recorded.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Tests.Application;

public class ResourceAllocationTests
{
    private static readonly Guid Org = Guid.NewGuid();
    /// <summary>
    /// The store reads this field through a delegate, so assigning to it moves the store's clock.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Leases last five minutes from acquire or renew, measured on the field clock.
    /// </summary>
    private InMemoryResourceAllocationStore Store() => new(TimeSpan.FromMinutes(5), () => _now);

    /// <summary>
    /// The expiry passed here is replaced by the store: the first test sees an expiry five minutes
    /// after acquire, not the maximum value.
    /// </summary>
    private static ResourceAllocation Lease(Guid resource, Guid execution) =>
        ResourceAllocation.CreateActive(Org, resource, execution, DateTimeOffset.MaxValue);

    [Fact]
    public async Task Store_holds_one_active_lease_per_resource_and_per_execution_until_it_expires()
    {
        var store = Store();
        Guid resource = Guid.NewGuid(), other = Guid.NewGuid(), execution = Guid.NewGuid(), second = Guid.NewGuid();
        var first = (await store.TryAcquireAsync(Lease(resource, execution))).Value!;

        Assert.Equal(_now.AddMinutes(5), first.LeaseExpiresAt);
        // Acquiring again for the same resource and execution returns the existing lease instead
        // of a second one.
        Assert.Same(first, (await store.TryAcquireAsync(Lease(resource, execution))).Value);
        // A second execution cannot take the leased resource, and the leased execution cannot take
        // a second resource.
        Assert.Equal("allocation_conflict", (await store.TryAcquireAsync(Lease(resource, second))).Error!.Code);
        Assert.Equal("execution_already_allocated", (await store.TryAcquireAsync(Lease(other, execution))).Error!.Code);

        // Exactly five minutes later the first lease counts as expired, so the resource can be
        // taken again and the old lease is marked released as expired.
        _now = _now.AddMinutes(5);
        var taken = await store.TryAcquireAsync(Lease(resource, second));

        Assert.True(taken.IsSuccess);
        Assert.Equal(ResourceAllocationReleaseReason.Expired, first.ReleaseReason);
        Assert.Same(taken.Value, await store.FindActiveByResourceAsync(resource));
    }

    [Fact]
    public async Task Renew_and_release_refuse_a_stale_token_and_a_released_lease()
    {
        var store = Store();
        var allocation = (await store.TryAcquireAsync(Lease(Guid.NewGuid(), Guid.NewGuid()))).Value!;

        // A wrong lease token is fenced off for both renew and release.
        Assert.Equal("lease_fenced", (await store.RenewAsync(allocation.Id, Guid.NewGuid(), TimeSpan.FromMinutes(5))).Error!.Code);
        Assert.Equal("lease_fenced", (await store.ReleaseAsync(allocation.Id, Guid.NewGuid())).Error!.Code);
        _now = _now.AddMinutes(4);
        // Renewing at minute four sets expiry five minutes past the new clock, that is minute
        // nine, not five minutes past the old expiry.
        Assert.Equal(_now.AddMinutes(5), (await store.RenewAsync(allocation.Id, allocation.LeaseToken, TimeSpan.FromMinutes(5))).Value!.LeaseExpiresAt);
        Assert.True((await store.ReleaseAsync(allocation.Id, allocation.LeaseToken)).IsSuccess);
        // A released lease cannot be renewed and is no longer found for its execution.
        Assert.Equal("lease_not_active", (await store.RenewAsync(allocation.Id, allocation.LeaseToken, TimeSpan.FromMinutes(5))).Error!.Code);
        Assert.Null(await store.FindActiveByExecutionAsync(allocation.ExecutionId));
    }

    [Fact]
    public async Task Recovery_frees_expired_leases_oldest_first_in_batches_and_records_each()
    {
        var store = Store();
        var events = new RecordingEventStore();
        var recovery = new ResourceAllocationRecoveryService(store, events);
        // Leases expire at minutes 5, 6 and 11; the clock ends at minute 7, so only the first two
        // have expired.
        var oldest = (await store.TryAcquireAsync(Lease(Guid.NewGuid(), Guid.NewGuid()))).Value!;
        _now = _now.AddMinutes(1);
        var older = (await store.TryAcquireAsync(Lease(Guid.NewGuid(), Guid.NewGuid()))).Value!;
        _now = _now.AddMinutes(5);
        var live = (await store.TryAcquireAsync(Lease(Guid.NewGuid(), Guid.NewGuid()))).Value!;
        _now = _now.AddMinutes(1);

        // A batch of one frees only the earliest-expiring lease; the next batch frees the
        // remaining expired one.
        var firstBatch = await recovery.RecoverExpiredAllocationsAsync(1);
        var secondBatch = await recovery.RecoverExpiredAllocationsAsync(10);

        Assert.Equal([oldest.Id], firstBatch.RecoveredAllocations.Select(a => a.AllocationId));
        Assert.Equal([older.Id], secondBatch.RecoveredAllocations.Select(a => a.AllocationId));
        Assert.Equal(_now, secondBatch.RecoveredAllocations[0].ReleasedAt);
        // With nothing left to free, the shared empty result instance is returned.
        Assert.Same(ResourceAllocationRecoveryResult.Empty, await recovery.RecoverExpiredAllocationsAsync(10));
        Assert.Equal(ResourceAllocationStatus.Active, live.Status);
        // One recovery event is recorded per freed lease, in the order they were freed.
        Assert.Equal([oldest.ExecutionId, older.ExecutionId], events.Appended.Where(e => e.Type == ExecutionEventType.ResourceAllocationRecovered).Select(e => e.ExecutionId));
    }

    [Fact]
    public void Routing_prefers_the_configured_access_mode_and_agents_with_an_eligible_resource()
    {
        // Fixed ids give a known ascending order, with low sorting before high.
        Guid low = new("00000000-0000-0000-0000-000000000001"), high = new("00000000-0000-0000-0000-000000000002");
        AgentResourceRoutingCandidate[] candidates = [new(high, AgentAccessMode.Api), new(low, AgentAccessMode.Subscription)];

        // With no preference, ties break by ascending id; a preferred mode moves its candidates to
        // the front.
        Assert.Equal([low, high], Policy(null).Order(candidates));
        Assert.Equal([high, low], Policy(AgentAccessMode.Api).Order(candidates));
        Assert.Equal([low, high], Policy(AgentAccessMode.Subscription).Order(candidates));
        Assert.Equal([low, high], new StableAscendingIdRoutingPolicy().Order(candidates));
        // Eligible agents come before ineligible ones regardless of id order.
        Assert.Equal([high, low], new EligibleAgentFirstSelectionPolicy().Order([new(low, false), new(high, true)]));

        static AccessModeWeightedRoutingPolicy Policy(AgentAccessMode? preferred) =>
            new(Options.Create(new RoutingPolicyOptions { PreferredAccessMode = preferred }));
    }

    [Fact]
    public async Task Selection_picks_an_eligible_agent_and_the_preferred_mode_then_allocates_it()
    {
        Agent busy = new(Guid.NewGuid(), _now), free = new(Guid.NewGuid(), _now);
        var busySeat = AgentResource.Create(Org, busy.Id, "busy seat", AgentAccessMode.Subscription);
        var seat = AgentResource.Create(Org, free.Id, "seat", AgentAccessMode.Subscription);
        var key = AgentResource.Create(Org, free.Id, "key", AgentAccessMode.Api, credentialReferenceId: "key");
        var host = new HostStore().Seed(busy, free, busySeat, seat, key);
        var availability = new InMemoryAgentResourceAvailabilityProvider();
        // The busy agent's only seat is unavailable, so only the free agent's seat and key can be
        // chosen.
        availability.Set(busySeat.Id, AgentResourceAvailabilityStatus.Unavailable, "rate limited");
        availability.Set(seat.Id, AgentResourceAvailabilityStatus.Available);
        availability.Set(key.Id, AgentResourceAvailabilityStatus.Available);
        var store = new InMemoryResourceAllocationStore();
        var events = new RecordingEventStore();
        var selection = new ResourceSelectionService(
            new CatalogAgentResourceCandidateProvider(host),
            new InMemoryResourceAllocator(store, host, availability),
            host,
            new AccessModeWeightedRoutingPolicy(Options.Create(new RoutingPolicyOptions { PreferredAccessMode = AgentAccessMode.Api })),
            events,
            availability);
        Guid execution = Guid.NewGuid(), next = Guid.NewGuid(), third = Guid.NewGuid();

        // With the key leased, the next execution falls back to the seat, and a third finds
        // neither free.
        var allocated = await selection.SelectAndAllocateAsync(Org, [busy.Id, free.Id], execution);
        var fallback = await selection.SelectAndAllocateAsync(Org, [busy.Id, free.Id], next);
        var none = await selection.SelectAndAllocateAsync(Org, [busy.Id, free.Id], third);

        Assert.Equal(key.Id, allocated.Value!.AgentResourceId);
        Assert.Same(allocated.Value, await store.FindActiveByExecutionAsync(execution));
        Assert.Equal(seat.Id, fallback.Value!.AgentResourceId);
        Assert.Equal("no_eligible_resource", none.Error!.Code);
        // A successful selection records both an agent routing event and a resource routing event
        // for its execution.
        Assert.Contains(events.Appended, e => e.ExecutionId == execution && e.Type == ExecutionEventType.AgentRoutingDecided);
        Assert.Contains(events.Appended, e => e.ExecutionId == execution && e.Type == ExecutionEventType.ResourceRoutingDecided);
        // The requested resource belongs to an agent that is not among the candidates, so nothing
        // is eligible.
        Assert.Equal("no_eligible_resource", (await selection.SelectAndAllocateAsync(Org, [busy.Id], Guid.NewGuid(), key.Id)).Error!.Code);
    }

    /// <summary>
    /// Keeps only the execution id and type of each event so tests can assert what was appended and
    /// in what order.
    /// </summary>
    internal sealed class RecordingEventStore : IExecutionEventStore
    {
        public List<(Guid ExecutionId, ExecutionEventType Type)> Appended { get; } = [];

        public Task AppendAsync(Guid executionId, ExecutionEventType type, string? message = null, string? payloadJson = null, CancellationToken cancellationToken = default)
        {
            Appended.Add((executionId, type));
            return Task.CompletedTask;
        }

        public Task AppendAsync(ExecutionEvent executionEvent, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
