/*
 * Runs a background loop that compares this agent's version with the version in a release-channel
 * manifest and logs a warning when they differ. The options are validated once in the constructor.
 * ExecuteAsync then checks immediately and again on every timer tick until shutdown, and each
 * check fetches the manifest through a named HTTP client.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Periodically advises an operator when the release channel has published a different Local Agent version.
/// It never downloads or activates anything; the installed service must still be replaced deliberately.
/// </summary>
public sealed partial class ReleaseUpdateCheckHostedService : BackgroundService
{
    private readonly IHttpClientFactory _clients;
    private readonly ReleaseChannelOptions _options;
    private readonly ILogger<ReleaseUpdateCheckHostedService> _logger;

    public ReleaseUpdateCheckHostedService(
        IHttpClientFactory clients,
        IOptions<ReleaseChannelOptions> options,
        ILogger<ReleaseUpdateCheckHostedService> logger)
    {
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        _options = Validated(options);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The service stops quietly, with nothing logged, if the channel is disabled, has no
        // resolved manifest URL, or no current version is known.
        if (!_options.Enabled || _options.ResolvedManifestUrl is not { } manifestUrl || LocalAgentVersion.Current is not { } current)
        {
            return;
        }

        // Shutdown cancels the wait or the fetch with OperationCanceledException, which is
        // swallowed so a normal stop does not end ExecuteAsync with an exception.
        try
        {
            using var timer = new PeriodicTimer(_options.CheckInterval);
            // Checking before the first wait reports a mismatch at startup rather than one full
            // interval later.
            await CheckOnceAsync(manifestUrl, current, stoppingToken).ConfigureAwait(false);
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                await CheckOnceAsync(manifestUrl, current, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    internal async Task CheckOnceAsync(string manifestUrl, string current, CancellationToken cancellationToken)
    {
        var manifest = await AgentOrchestrator.Application.Abstractions.ReleaseManifestFetch.TryFetchAsync(_clients.CreateClient("release-artifacts"), manifestUrl, cancellationToken).ConfigureAwait(false);
        // A null result ends this check without logging, and the next tick tries again.
        if (manifest is null)
        {
            return;
        }
        // The comparison is ordinal and exact, so an older or a newer version both warn: current
        // "1.4.0" against manifest "1.5.0" warns, and so does "1.4" against "1.4.0". Nothing is
        // logged when AutoUpdate is set.
        if (!string.Equals(manifest.Version, current, StringComparison.Ordinal) && !_options.AutoUpdate)
        {
            LogVersionDiffers(_logger, current, manifest.Version);
        }
    }

    internal static ReleaseChannelOptions Validated(IOptions<ReleaseChannelOptions> options)
    {
        // A null options value falls back to default options, which still go through Validate, so
        // any settings it rejects fail construction of the service.
        var value = (options ?? throw new ArgumentNullException(nameof(options))).Value ?? new ReleaseChannelOptions();
        value.Validate();
        return value;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "This machine is running Local Agent {CurrentVersion}, which differs from the release channel's {LatestVersion}. Run `ao-local-agent update` to install the channel's version.")]
    private static partial void LogVersionDiffers(ILogger logger, string currentVersion, string latestVersion);
}
