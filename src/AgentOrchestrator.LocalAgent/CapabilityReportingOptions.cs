namespace AgentOrchestrator.LocalAgent;

/// <summary>Settings for the capability heartbeat.</summary>
public sealed class CapabilityReportingOptions
{
    public const string SectionName = "CapabilityReporting";

    /// <summary>How often this machine re-reports its capabilities.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Reporting is enabled by default.</summary>
    public bool Enabled { get; set; } = true;

    public void Validate()
    {
        // Zero and negative intervals are both rejected, because the reporting loop's
        // PeriodicTimer needs a positive period.
        if (Interval <= TimeSpan.Zero)
            throw new InvalidOperationException(
                $"CapabilityReporting:Interval must be positive (was {Interval}).");
    }
}
