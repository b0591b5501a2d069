using AgentOrchestrator.Application.Abstractions;

namespace AgentOrchestrator.ExecutionPlane.Scheduling;

/// <summary>Claim loop of the execution scheduler, bound from <c>ExecutionScheduler</c>.</summary>
public sealed class ExecutionSchedulerOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>Delay between two claim ticks.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How many claimed executions may be coordinated at once.</summary>
    public int MaxConcurrentExecutions { get; set; } = 1;

    public void Validate()
    {
        OptionsValidation.RequirePositive(Interval, nameof(Interval));
        OptionsValidation.RequirePositive(MaxConcurrentExecutions, nameof(MaxConcurrentExecutions));
    }
}
