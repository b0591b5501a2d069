/*
 * Holds settings for the workflow run cancellation signal sweeper, keyed by SectionName,
 * defaulting to enabled, five-second polling and batches of 20.
 */
using System.ComponentModel.DataAnnotations;

namespace AgentOrchestrator.Application.Abstractions;

public sealed class WorkflowRunCancellationSignalSweeperOptions : IPollingOptions
{
    public const string SectionName = "Workflow:CancellationSignalSweeper";
    public bool Enabled { get; set; } = true;
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);
    public int BatchSize { get; set; } = 20;
    /// <summary>
    /// Rejects a non-positive Interval or BatchSize; Enabled is not checked.
    /// </summary>
    public void Validate()
    {
        OptionsValidation.RequirePositive(Interval, nameof(Interval));
        OptionsValidation.RequirePositive(BatchSize, nameof(BatchSize));
    }
}
