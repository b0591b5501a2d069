using System.Net.Http.Json;

namespace AgentOrchestrator.LocalAgent;

/// <summary>Reads Control Plane answers wrapped as <c>{"success": true, "data": …}</c>.</summary>
internal static class ControlPlaneHttp
{
    /// <summary>
    /// The payload of a success envelope. An envelope that is not a success, or carries no payload,
    /// throws <see cref="ControlPlaneException"/>; malformed JSON throws its JsonException.
    /// </summary>
    internal static async Task<T?> ReadSuccessEnvelopeJsonAsync<T>(HttpResponseMessage response, string payloadName, CancellationToken cancellationToken)
    {
        var envelope = await response.Content.ReadFromJsonAsync<SuccessEnvelope<T>>(ControlPlaneJson.Options, cancellationToken).ConfigureAwait(false);
        return envelope is { Success: true, Data: { } data }
            ? data
            : throw new ControlPlaneException($"The Control Plane answer held no {payloadName}{(envelope?.Error is { } error ? ": " + error : ".")}");
    }

    private sealed record SuccessEnvelope<T>(bool Success, T? Data, string? Error);
}
