namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Tuning for the durable Workflow advancer, a periodic tick that re-reads Workflow runs in a
/// non-terminal status and calls <see cref="IWorkflowAdvanceApplicationService.EvaluateAsync"/>
/// on them.
/// </summary>
/// <remarks>
/// The <see cref="IPollingOptions.Enabled"/> switch (default <c>true</c>) decides whether the
/// advancer is registered.
/// </remarks>
public sealed class WorkflowAdvancerOptions : IPollingOptions
{
    /// <summary>Configuration section bound by the advancer registration.</summary>
    public const string SectionName = "Workflow:Advancer";

    /// <summary>
    /// Validates the advancer cadence/batch values.
    /// </summary>
    public void Validate()
    {
        // A zero or negative Interval would make the tick loop spin or fail on delay, so startup
        // rejects it.
        OptionsValidation.RequirePositive(Interval, nameof(Interval));
        // BatchSize must be at least 1, otherwise a tick would evaluate no runs.
        OptionsValidation.RequirePositive(BatchSize, nameof(BatchSize));
    }

    /// <inheritdoc />
    public bool Enabled { get; set; } = true;

    /// <summary>The delay between ticks. Defaults to 5 seconds.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Maximum active Workflow runs one tick evaluates. Defaults to 20.</summary>
    public int BatchSize { get; set; } = 20;
}
