using Microsoft.Extensions.Logging;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Resolves credentials for API-mode claimed executions from the Control Plane.
/// A 403/409 refusal means this agent no longer holds the execution's lease and
/// becomes a Conflict; an unreachable Control Plane or an unusable payload falls
/// back to the locally configured resolver.
/// </summary>
internal sealed partial class ControlPlaneCredentialResolver : AgentOrchestrator.Application.Abstractions.ICredentialResolver
{
    /// <summary>
    /// Holds the executions this agent has claimed, keyed by resource, with their lease and
    /// attempt.
    /// </summary>
    private readonly RemoteClaimedExecutionCache _cache;
    private readonly IHttpClientFactory _clients;
    private readonly AgentOrchestrator.Application.Abstractions.ICredentialResolver _local;
    private readonly ILogger<ControlPlaneCredentialResolver> _logger;

    public ControlPlaneCredentialResolver(RemoteClaimedExecutionCache cache, IHttpClientFactory clients,
        AgentOrchestrator.Application.Abstractions.ICredentialResolver local, ILogger<ControlPlaneCredentialResolver> logger)
        => (_cache, _clients, _local, _logger) = (cache, clients, local, logger);

    public async Task<AgentOrchestrator.Domain.Common.Result<AgentOrchestrator.Application.Abstractions.CredentialMaterial>> ResolveAsync(Guid agentResourceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Resources that are not claimed, or that are not in API mode, never contact the Control
        // Plane and use the local resolver directly.
        if (!_cache.TryGetByResource(agentResourceId, out var claimed)
            || claimed.Resource.AccessMode != AgentOrchestrator.Domain.Agents.AgentAccessMode.Api)
            return await _local.ResolveAsync(agentResourceId, cancellationToken).ConfigureAwait(false);

        var fetch = await TryFetchAsync(claimed, cancellationToken).ConfigureAwait(false);
        // A central credential takes priority over any locally stored key.
        if (fetch.Material is { } material)
            return AgentOrchestrator.Domain.Common.Result.Success(material);
        // A refused lease is a hard failure, so an agent that has lost the lease cannot go on with
        // a local key.
        if (fetch.OwnershipRefused)
            return AgentOrchestrator.Domain.Common.Result.Failure<AgentOrchestrator.Application.Abstractions.CredentialMaterial>(
                AgentOrchestrator.Domain.Common.DomainError.Conflict("This agent no longer holds the lease for this execution."));
        return await _local.ResolveAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CentralFetch> TryFetchAsync(RemoteClaimedExecution claimed, CancellationToken cancellationToken)
    {
        try
        {
            using var client = _clients.CreateClient(ControlPlaneHttpClientRegistration.HeaderClientName);
            using var request = new HttpRequestMessage(HttpMethod.Put,
                $"executions/{claimed.ExecutionId:D}/credential-reference") { Content = ControlPlaneJson.Content(new
                {
                    executionId = claimed.ExecutionId, accessMode = claimed.Resource.AccessModeValue,
                    credentialReference = claimed.Resource.CredentialReference
                })};
            // The lease id and attempt headers let the Control Plane check that this agent still
            // owns this attempt of the execution.
            request.Headers.Add(ControlPlaneHeaders.ExecutionLeaseId, claimed.LeaseId.ToString());
            request.Headers.Add(ControlPlaneHeaders.ExecutionAttempt, claimed.Attempt.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only 403 and 409 count as ownership refusal; every other non-success status falls
            // back to local.
            if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Conflict)
            {
                LogCentralUnavailable(_logger, (int)response.StatusCode, claimed.ExecutionId);
                return new CentralFetch(null, true);
            }
            if (response is not { IsSuccessStatusCode: true })
            { LogCentralUnreachable(_logger, new HttpRequestException("bad status")); return new CentralFetch(null, false); }
            var body = await ControlPlaneHttp.ReadSuccessEnvelopeJsonAsync<AgentOrchestrator.Contracts.Executions.ExecutionCredentialResponse>(
                response, nameof(AgentOrchestrator.Contracts.Executions.ExecutionCredentialResponse), cancellationToken).ConfigureAwait(false);
            // The payload must say Api mode and carry a non-empty token; anything else is treated
            // like an unreachable Control Plane.
            if (body is not { AccessMode: "Api", AccessToken: { Length: > 0 } })
            { LogCentralMalformed(_logger, claimed.ExecutionId); return new CentralFetch(null, false); }
            return new CentralFetch(new AgentOrchestrator.Application.Abstractions.CredentialMaterial { AccessToken = body.AccessToken }, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or ControlPlaneException or TaskCanceledException or OperationCanceledException or IOException or InvalidOperationException or System.Text.Json.JsonException or ArgumentException or FormatException or KeyNotFoundException)
        { LogCentralUnreachable(_logger, ex); return new CentralFetch(null, false); }
    }

    /// <summary>
    /// Material set means success; OwnershipRefused set means fail with Conflict; neither set means
    /// fall back to local.
    /// </summary>
    private readonly record struct CentralFetch(AgentOrchestrator.Application.Abstractions.CredentialMaterial? Material, bool OwnershipRefused);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Control Plane refused the credential for execution {ExecutionId} with status {StatusCode}. 403/409 mean this agent does not hold the lease and the execution fails; anything else falls back to a locally stored key.")]
    private static partial void LogCentralUnavailable(ILogger logger, int statusCode, Guid executionId);
    [LoggerMessage(Level = LogLevel.Warning, Message = "Control Plane returned an unusable credential payload for execution {ExecutionId}; falling back to local.")]
    private static partial void LogCentralMalformed(ILogger logger, Guid executionId);
    [LoggerMessage(Level = LogLevel.Warning, Message = "Control Plane could not be reached for a credential; falling back to local.")]
    private static partial void LogCentralUnreachable(ILogger logger, Exception exception);
}
