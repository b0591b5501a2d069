/*
 * Claims up to a requested number of pending executions from the Control Plane with one POST and
 * returns their ids in response order. A non-success status throws an HttpRequestException. Each
 * full claimed payload is cached for later scoped services to read.
 */
namespace AgentOrchestrator.LocalAgent;

using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.Executions;
using System.Net.Http.Json;

/// <summary>Claims pending executions from the Control Plane.</summary>
public sealed class HttpExecutionClaimService(
    IHttpClientFactory clients,
    RemoteClaimedExecutionCache cache) : IExecutionClaimService
{
    public async Task<IReadOnlyList<Guid>> ClaimNextPendingBatchAsync(
        int maxCount,
        CancellationToken cancellationToken = default)
    {
        using var response = await clients.CreateClient(ControlPlaneHttpClient.Name)
            .PostAsJsonAsync(
                "/api/executions/claim",
                new ClaimExecutionsRequest(maxCount),
                cancellationToken)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw ControlPlaneHttpClient.Failure(response, "execution claim");

        var payloads = await response.Content
            .ReadFromJsonAsync<ClaimedExecutionResponse[]>(cancellationToken)
            .ConfigureAwait(false) ?? [];
        // Payloads are stored before returning, so anything resolving these ids afterwards finds
        // them in the cache; a null body becomes an empty array, so nothing is stored and no ids
        // return.
        cache.Store(payloads);
        return payloads.Select(item => item.ExecutionId).ToArray();
    }
}
