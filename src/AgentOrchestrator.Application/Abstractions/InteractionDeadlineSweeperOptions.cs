/*
 * Settings for the interaction deadline sweeper, with the configuration section name as a
 * constant. Defaults: enabled, a one-minute interval, and batches of 50.
 */
namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Settings for the interaction deadline sweeper.
/// </summary>
public sealed class InteractionDeadlineSweeperOptions : IPollingOptions
{
    public const string SectionName = "Workflow:InteractionDeadlineSweeper";

    public bool Enabled { get; set; } = true;

    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(1);

    public int BatchSize { get; set; } = 50;

    /// <summary>
    /// Checks only Interval and BatchSize through RequirePositive; Enabled is not checked here.
    /// </summary>
    public void Validate()
    {
        OptionsValidation.RequirePositive(Interval, nameof(Interval));
        OptionsValidation.RequirePositive(BatchSize, nameof(BatchSize));
    }
}
