/*
 * Forwards each execution event to the Control Plane as a JSON POST under that execution's events
 * path. Both overloads end in one request, and any non-success status throws rather than returning
 * a result.
 */
namespace AgentOrchestrator.LocalAgent;

using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.Executions;
using AgentOrchestrator.Domain.Executions;
using System.Net.Http.Json;

/// <summary>Sends execution events to the Control Plane.</summary>
public sealed class HttpExecutionEventStore(
    IHttpClientFactory clients) : IExecutionEventStore
{
    public async Task AppendAsync(
        Guid executionId,
        ExecutionEventType type,
        string? message = null,
        string? payloadJson = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await clients.CreateClient(ControlPlaneHttpClient.Name)
            .PostAsJsonAsync(
                $"/api/executions/{executionId:D}/events",
                new AppendExecutionEventRequest(type.ToString(), message, payloadJson),
                cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw ControlPlaneHttpClient.Failure(response, "event append");
    }

    /// <summary>
    /// Unpacks a domain event into the field-based overload, so both paths share one request shape
    /// and one failure rule.
    /// </summary>
    public Task AppendAsync(
        ExecutionEvent executionEvent,
        CancellationToken cancellationToken = default)
        => AppendAsync(
            executionEvent.ExecutionId,
            executionEvent.Type,
            executionEvent.Message,
            executionEvent.PayloadJson,
            cancellationToken);
}
