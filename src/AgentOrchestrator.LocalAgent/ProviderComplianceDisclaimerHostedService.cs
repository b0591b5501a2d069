using AgentOrchestrator.Application.Abstractions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Logs this host's reading of <see cref="ProviderComplianceOptions"/> once at startup, at
/// <see cref="LogLevel.Warning"/>: the disclaimer for each active override, an advisory that the per-owner
/// restriction is applied by the Control Plane, and a warning for each override entry that matches no known slug.
/// </summary>
public sealed partial class ProviderComplianceDisclaimerHostedService : IHostedService
{
    private readonly ProviderComplianceOptions _compliance;
    private readonly ILogger<ProviderComplianceDisclaimerHostedService> _logger;

    public ProviderComplianceDisclaimerHostedService(
        IOptions<ProviderComplianceOptions> complianceOptions,
        ILogger<ProviderComplianceDisclaimerHostedService> logger)
    {
        _compliance = (complianceOptions ?? throw new ArgumentNullException(nameof(complianceOptions))).Value;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Runs once when the host starts and only writes log entries.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A slug with no disclaimer text is skipped without logging anything.
        foreach (var slug in _compliance.ActiveOverrideSlugs())
        {
            var text = ProviderComplianceReporting.DisclaimerFor(slug);
            if (text is not null)
                LogDisclaimer(_logger, text);
        }

        // The advisory is logged once, whether overrides are active or only unmatched.
        if (_compliance.ActiveOverrideSlugs().Count > 0 || _compliance.UnmatchedOverrideSlugs().Count > 0)
            LogAdvisory(_logger);

        // An entry that does not name a known override slug is surfaced on its own, so a misspelled slug stays
        // visible rather than merely inert.
        foreach (var unmatched in _compliance.UnmatchedOverrideSlugs())
            LogUnmatched(_logger, ProviderComplianceReporting.UnmatchedOverrideWarning(unmatched));

        // Nothing here is asynchronous, so the task completes synchronously.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    [LoggerMessage(EventId = 2551, Level = LogLevel.Warning, Message = "{Disclaimer}")]
    private static partial void LogDisclaimer(ILogger logger, string disclaimer);

    [LoggerMessage(EventId = 2552, Level = LogLevel.Warning,
        Message = "This setting is advisory here (ADR-066 §5, amended): the per-owner restriction is applied by the Control Plane, against the Control Plane's own ProviderCompliance configuration. Setting it on this machine alone changes nothing.")]
    private static partial void LogAdvisory(ILogger logger);

    [LoggerMessage(EventId = 2553, Level = LogLevel.Warning, Message = "{Warning}")]
    private static partial void LogUnmatched(ILogger logger, string warning);
}
