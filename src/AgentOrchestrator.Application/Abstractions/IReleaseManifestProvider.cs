namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Latest published CLI release version; null when no release is published, unparsable, or the source is unreachable.</summary>
public interface IReleaseManifestProvider
{
    Task<string?> GetLatestVersionAsync(CancellationToken cancellationToken = default);
}
