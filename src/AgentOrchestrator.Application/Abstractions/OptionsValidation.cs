namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Startup checks shared by the options classes; each throws naming the offending property.
/// </summary>
public static class OptionsValidation
{
    public static void RequirePositive(TimeSpan value, string name)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new InvalidOperationException($"{name} must be positive (was {value}).");
        }
    }

    public static void RequirePositive(int value, string name)
    {
        if (value <= 0)
        {
            throw new InvalidOperationException($"{name} must be positive (was {value}).");
        }
    }
}
