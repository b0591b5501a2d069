namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Time window shared by every temporary environment lease the core writes on its own, so the
/// consumers share this window instead of each owning a copy of the same arithmetic.
/// </summary>
public static class TemporaryLeaseDefaults
{
    /// <summary>The fixed temporary lease window.</summary>
    public static TimeSpan AcquireLeaseDuration { get; } =
        TimeSpan.FromHours(1);

    /// <summary>
    /// The <c>ExpiresAt</c> a freshly acquired temporary lease starts from:
    /// <paramref name="allocatedAt"/> plus <see cref="AcquireLeaseDuration"/>.
    /// </summary>
    public static DateTimeOffset ExpiresAt(DateTimeOffset allocatedAt) =>
        allocatedAt.Add(AcquireLeaseDuration);
}
