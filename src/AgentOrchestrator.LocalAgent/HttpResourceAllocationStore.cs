/*
 * Implements the resource-allocation store for the local agent over allocations held in the
 * claimed-execution cache, leaving lease authority with the Control Plane. Lookups read only the
 * cache and never go to the network. Renew and release first find the allocation locally, then
 * post the lease operation through the "control-plane" named HTTP client, and apply the same
 * change to the cached allocation only after a success status. Release also evicts the cache
 * entry. Acquisition returns a Conflict, and lease validation and expiry recovery throw.
 */
using System.Net;
using System.Net.Http.Json;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.Executions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
namespace AgentOrchestrator.LocalAgent;

public sealed class HttpResourceAllocationStore(IHttpClientFactory clients, RemoteClaimedExecutionCache cache) : IResourceAllocationStore
{
    private readonly IHttpClientFactory _clients = clients;
    private readonly RemoteClaimedExecutionCache _cache = cache;
    /// <summary>
    /// Scans every cached execution, so an allocation is found only while its execution stays in
    /// the cache, whatever its status.
    /// </summary>
    public Task<ResourceAllocation?> GetByIdAsync(Guid allocationId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.Values.FirstOrDefault(x => x.Allocation.Id == allocationId)?.Allocation);
    /// <summary>
    /// Returns the first match in cache enumeration order and skips any allocation whose status is
    /// not Active.
    /// </summary>
    public Task<ResourceAllocation?> FindActiveByResourceAsync(Guid agentResourceId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.Values.FirstOrDefault(x => x.Allocation.AgentResourceId == agentResourceId && x.Allocation.Status == ResourceAllocationStatus.Active)?.Allocation);
    /// <summary>
    /// Looks the entry up directly by execution id rather than scanning like the two methods above.
    /// </summary>
    public Task<ResourceAllocation?> FindActiveByExecutionAsync(Guid executionId, CancellationToken cancellationToken = default) => Task.FromResult(_cache.TryGet(executionId, out RemoteClaimedExecution execution) && execution.Allocation.Status == ResourceAllocationStatus.Active ? execution.Allocation : null);

    // Control Plane owns atomic acquisition. The local adapter never fabricates an allocation.
    public Task<Result<ResourceAllocation>> TryAcquireAsync(ResourceAllocation allocation, CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure<ResourceAllocation>(DomainError.Conflict("Resource acquisition belongs to the atomic Control Plane claim.")));

    public async Task<Result<ResourceAllocation>> RenewAsync(Guid allocationId, Guid leaseToken, TimeSpan extendBy, CancellationToken cancellationToken = default)
    {
        // The cached allocation supplies the execution id for the URL, so an allocation missing
        // from the cache yields NotFound without any request being sent.
        ResourceAllocation? allocation = await GetByIdAsync(allocationId, cancellationToken).ConfigureAwait(false);
        if (allocation is null)
        {
            return Result.Failure<ResourceAllocation>(DomainError.NotFound(nameof(ResourceAllocation), allocationId));
        }

        HttpClient client = _clients.CreateClient("control-plane");
        using HttpResponseMessage response = await client.PostAsJsonAsync($"/api/executions/{allocation.ExecutionId:D}/lease/renew", new RenewExecutionLeaseRequest(allocationId, leaseToken, extendBy), cancellationToken).ConfigureAwait(false);
        // Any non-success status leaves the cached allocation unchanged.
        if (!response.IsSuccessStatusCode)
        {
            return Result.Failure<ResourceAllocation>(ToDomainError(response.StatusCode));
        }

        // The renewal is mirrored locally using the local clock. If the domain object rejects it,
        // that error is returned even though the Control Plane answered with success.
        Result renewal = allocation.ApplyRenew(leaseToken, DateTimeOffset.UtcNow, extendBy);
        return renewal.IsSuccess ? Result.Success(allocation) : Result.Failure<ResourceAllocation>(renewal.Error!);
    }

    public async Task<Result> ReleaseAsync(Guid allocationId, Guid leaseToken, CancellationToken cancellationToken = default)
    {
        ResourceAllocation? allocation = await GetByIdAsync(allocationId, cancellationToken).ConfigureAwait(false);
        if (allocation is null)
        {
            return Result.Failure(DomainError.NotFound(nameof(ResourceAllocation), allocationId));
        }

        HttpClient client = _clients.CreateClient("control-plane");
        using HttpResponseMessage response = await client.PostAsJsonAsync($"/api/executions/{allocation.ExecutionId:D}/lease/release", new ReleaseExecutionLeaseRequest(allocationId, leaseToken), cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // The result of the local release is not checked, and the cache entry is evicted
            // either way, so later lookups no longer see this allocation.
            allocation.ReleaseWithToken(leaseToken, DateTimeOffset.UtcNow, ResourceAllocationReleaseReason.Normal);
            _cache.Remove(allocation.ExecutionId);
            return Result.Success();
        }

        // On failure the entry stays cached, so a later ReleaseKnownAsync can find it and try
        // again.
        return Result.Failure(ToDomainError(response.StatusCode));
    }

    public Task<Result<ResourceAllocation>> ValidateLeaseAsync(Guid allocationId, Guid leaseToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Lease validation is a Control Plane responsibility.");

    public Task<IReadOnlyList<ResourceAllocation>> RecoverExpiredBatchAsync(int batchSize, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Lease recovery remains a Control Plane background responsibility.");

    /// <summary>
    /// Releases with the lease token already held in the cache. An allocation no longer cached
    /// counts as already released and returns success.
    /// </summary>
    internal async Task<Result> ReleaseKnownAsync(Guid allocationId, CancellationToken cancellationToken)
    {
        ResourceAllocation? allocation = await GetByIdAsync(allocationId, cancellationToken).ConfigureAwait(false);
        return allocation is null ? Result.Success() : await ReleaseAsync(allocation.Id, allocation.LeaseToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps 403, 404 and 409 to their domain errors, with the not-found error carrying Guid.Empty
    /// rather than the allocation id. Any other status becomes a validation error; for example, 500
    /// yields the message "HTTP 500".
    /// </summary>
    private static DomainError ToDomainError(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Forbidden => DomainError.Forbidden(),
        HttpStatusCode.NotFound => DomainError.NotFound(nameof(ResourceAllocation), Guid.Empty),
        HttpStatusCode.Conflict => DomainError.Conflict("Control Plane rejected the lease operation."),
        _ => DomainError.Validation($"Control Plane rejected the lease operation with HTTP {(int)statusCode}.")
    };
}
