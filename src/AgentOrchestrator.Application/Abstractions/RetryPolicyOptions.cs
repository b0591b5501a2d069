using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Application.Abstractions;

public sealed class RetryPolicyOptions
{
    public const string SectionName = "ExecutionRetry";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Each value must be positive, as Validate below enforces.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;

    public TimeSpan BaseDelay { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromMinutes(10);

    public void Validate()
    {
        OptionsValidation.RequirePositive(MaxAttempts, nameof(MaxAttempts));
        OptionsValidation.RequirePositive(BaseDelay, nameof(BaseDelay));
        OptionsValidation.RequirePositive(MaxDelay, nameof(MaxDelay));
        // An equal value is allowed, for example BaseDelay and MaxDelay both set to 30 seconds. A
        // smaller MaxDelay, such as 10 seconds against a 30-second BaseDelay, throws.
        if (MaxDelay < BaseDelay)
        {
            throw new InvalidOperationException(
                $"{nameof(MaxDelay)} must be greater than or equal to {nameof(BaseDelay)} " +
                $"(BaseDelay={BaseDelay}, MaxDelay={MaxDelay}).");
        }
    }
}
