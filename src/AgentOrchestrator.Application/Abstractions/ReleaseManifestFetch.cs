using System.Net.Http.Json;
using System.Text.Json;
using AgentOrchestrator.Contracts.LocalAgents;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Reads the release channel's manifest. Never throws but for the caller's own cancellation: an
/// unreachable channel, a failed status or an unusable body all give null.
/// </summary>
public static class ReleaseManifestFetch
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<ReleaseManifest?> TryFetchAsync(
        HttpClient httpClient,
        string manifestUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var manifest = await response.Content
                .ReadFromJsonAsync<ReleaseManifest>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return manifest is { Version.Length: > 0, Artifacts: not null } ? manifest : null;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Includes a client timeout, which surfaces as a cancellation the caller did not ask for.
            return null;
        }
    }
}
