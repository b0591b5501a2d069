namespace AgentOrchestrator.LocalAgent;

using System.Net.Http;

/// <summary>Helpers for Local Agent calls to the Control Plane execution data plane.</summary>
internal static class ControlPlaneHttpClient
{
    internal const string Name = "control-plane";

    /// <summary>
    /// The message holds only the numeric status and reason phrase, not the response body.
    /// </summary>
    internal static HttpRequestException Failure(HttpResponseMessage response, string operation)
        => new(
            $"Control Plane {operation} failed with HTTP {(int)response.StatusCode} " +
            $"({response.ReasonPhrase}).");
}
