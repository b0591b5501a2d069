using System.Runtime.InteropServices;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent.ReleaseChannel;

/// <summary>
/// When <see cref="ReleaseChannelOptions.AutoUpdate"/> is on, checks the release channel at start
/// and every <see cref="ReleaseChannelOptions.CheckInterval"/>. On a different version it stops new
/// claims, waits until running executions finish, installs the update as <c>update</c> does, and
/// stops the host so its supervisor starts the new binary.
/// </summary>
public sealed partial class AutoUpdateHostedService : BackgroundService
{
    /// <summary>How often idleness is checked while running executions finish.</summary>
    internal static readonly TimeSpan IdlePollDelay = TimeSpan.FromSeconds(1);

    private readonly IHttpClientFactory _clients;
    private readonly ReleaseChannelOptions _options;
    private readonly IExecutionIdleSignal _idleSignal;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<AutoUpdateHostedService> _logger;

    /// <summary>The executable an update replaces: this process's own (tests substitute another).</summary>
    internal string ExecutablePath { get; init; } = Environment.ProcessPath!;

    public AutoUpdateHostedService(IHttpClientFactory clients, IOptions<ReleaseChannelOptions> options, IExecutionIdleSignal idleSignal,
        IHostApplicationLifetime lifetime, ILogger<AutoUpdateHostedService> logger)
    {
        _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        _options = ReleaseUpdateCheckHostedService.Validated(options);
        _idleSignal = idleSignal ?? throw new ArgumentNullException(nameof(idleSignal));
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The same gate as the checker, plus the explicit opt-in.
        if (!_options.Enabled || !_options.AutoUpdate || _options.ResolvedManifestUrl is not { } manifestUrl || LocalAgentVersion.Current is not { } current)
            return;

        try
        {
            using var timer = new PeriodicTimer(_options.CheckInterval);
            do
            {
                if (await TryUpdateOnceAsync(manifestUrl, current, stoppingToken).ConfigureAwait(false))
                    return;
            } while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>True once an update is installed and the host asked to stop.</summary>
    private async Task<bool> TryUpdateOnceAsync(string manifestUrl, string current, CancellationToken cancellationToken)
    {
        var client = _clients.CreateClient("release-artifacts");
        var manifest = await ReleaseManifestFetch.TryFetchAsync(client, manifestUrl, cancellationToken).ConfigureAwait(false);
        if (manifest is null || string.Equals(manifest.Version, current, StringComparison.Ordinal)
            || !manifest.Artifacts.TryGetValue(RuntimeInformation.RuntimeIdentifier, out var artifact))
            return false;

        // Claiming stays suspended until the host stops, unless the install fails.
        var suspension = _idleSignal.SuspendClaiming();
        LogWaitingForIdle(_logger, manifest.Version);
        while (!_idleSignal.IsIdle)
            await Task.Delay(IdlePollDelay, cancellationToken).ConfigureAwait(false);

        var result = await UpdateCommand.ApplyAsync(client, artifact, ExecutablePath, OperatingSystem.IsWindows(), cancellationToken).ConfigureAwait(false);
        if (result.Outcome != UpdateCommand.ApplyOutcome.Applied)
        {
            suspension.Dispose();
            LogUpdateFailed(_logger, manifest.Version, result.Outcome.ToString(), result.Detail);
            return false;
        }

        LogUpdated(_logger, current, manifest.Version);
        _lifetime.StopApplication();
        return true;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Release channel offers Local Agent {Version}: no new executions are claimed until the running ones finish and it is installed.")]
    private static partial void LogWaitingForIdle(ILogger logger, string version);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not install Local Agent {Version} ({Outcome}): {Detail}. Claiming resumes; the next check tries again.")]
    private static partial void LogUpdateFailed(ILogger logger, string version, string outcome, string? detail);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Installed Local Agent {Version} over {CurrentVersion}; stopping so the service supervisor starts the new version.")]
    private static partial void LogUpdated(ILogger logger, string currentVersion, string version);
}
