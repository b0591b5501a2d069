namespace AgentOrchestrator.LocalAgent;

/// <summary>Settings for the release-channel background checker.</summary>
public sealed class ReleaseChannelOptions
{
    public const string SectionName = "ReleaseChannel";

    /// <summary>
    /// Absolute <c>http://</c> or <c>https://</c> URL of the channel manifest this host polls.
    /// Unset falls back to <see cref="ReleaseManifestLocation.CompiledInUrl"/>.
    /// </summary>
    public string? ManifestUrl { get; set; }

    /// <summary>Disabled by default: background self-update is an explicit opt-in.</summary>
    public bool AutoUpdate { get; set; }

    /// <summary>How often the manifest is re-checked.</summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(24);

    /// <summary>Whether the release-channel checker is enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Empty or whitespace resolves to <see cref="ReleaseManifestLocation.CompiledInUrl"/>.</summary>
    public string ResolvedManifestUrl =>
        string.IsNullOrWhiteSpace(ManifestUrl) ? ReleaseManifestLocation.CompiledInUrl : ManifestUrl.Trim();

    /// <exception cref="InvalidOperationException">Thrown when the interval is not positive or the URL is not an absolute http(s) URL.</exception>
    public void Validate()
    {
        // Zero and negative intervals are rejected. The default is 24 hours.
        if (CheckInterval <= TimeSpan.Zero)
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(CheckInterval)} must be positive (was {CheckInterval}).");

        // An unset or whitespace URL skips the URL checks, and ResolvedManifestUrl falls back to
        // the compiled-in value.
        if (string.IsNullOrWhiteSpace(ManifestUrl))
            return;

        if (!Uri.TryCreate(ManifestUrl.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(ManifestUrl)} must be an absolute http:// or https:// URL when set.");
        }

        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        {
            throw new InvalidOperationException(
                $"{SectionName}:{nameof(ManifestUrl)} must use https:// (plain http:// is only accepted for a loopback host) -- the checksum in the manifest only proves the archive matches what was fetched, never that the fetch itself was not tampered with in transit.");
        }
    }
}
