namespace AgentOrchestrator.Application.Abstractions;

/// <summary>Polling behaviour for the background lease sweeper.</summary>
public sealed class LeaseSweeperOptions : IPollingOptions
{
    /// <summary>The configuration section these options bind from.</summary>
    public const string SectionName = "ResourceAllocation:Sweeper";

    /// <summary>Gets or sets whether the sweeper runs.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Gets or sets how long to wait between sweeps.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Gets or sets the maximum number of leases one sweep reclaims.</summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// Checks that polling can make progress. The sweeper loop exists to advance; a zero interval waits nowhere and spins.
    /// </summary>
    public void Validate()
    {
        // A zero or negative interval would make the sweeper loop spin without waiting between
        // passes.
        OptionsValidation.RequirePositive(Interval, nameof(Interval));
        // A batch of zero would reclaim nothing, so expired leases would never be released however
        // often the loop ran.
        OptionsValidation.RequirePositive(BatchSize, nameof(BatchSize));
    }
}
