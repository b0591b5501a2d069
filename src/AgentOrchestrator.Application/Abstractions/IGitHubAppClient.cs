namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Anonymous-tolerant GitHub App client (app JWT / installation tokens). Disabled unless the App ID is configured.</summary>
public interface IGitHubAppClient
{
    /// <summary>
    /// When false, callers should not call the token or installation methods.
    /// </summary>
    bool IsConfigured { get; }
    string AppSlug { get; }
    /// <summary>
    /// installationId is the numeric installation id, hence long rather than Guid.
    /// </summary>
    Task<GitHubInstallationInfo> GetInstallationAsync(
        long installationId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an installation access token; it is secret material and must not be logged.
    /// </summary>
    Task<string> GetInstallationTokenAsync(
        long installationId,
        CancellationToken cancellationToken = default);
}
