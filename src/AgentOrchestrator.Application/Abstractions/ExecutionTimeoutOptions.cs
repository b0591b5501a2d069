namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Bound from <c>ExecutionTimeout</c>. <see cref="Deadline"/> bounds one coordination; null means no deadline.
/// </summary>
public sealed class ExecutionTimeoutOptions
{
    public TimeSpan? Deadline { get; set; }

    public void Validate()
    {
        // The coordinator refuses a non-positive timeout, so it is refused at startup instead.
        if (Deadline is { } deadline)
        {
            OptionsValidation.RequirePositive(deadline, nameof(Deadline));
        }
    }
}
