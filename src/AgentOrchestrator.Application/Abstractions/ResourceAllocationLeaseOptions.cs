namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Heartbeat of a held allocation lease: every <see cref="HeartbeatInterval"/> the lease is extended by
/// <see cref="LeaseDuration"/>. Bound from <c>ResourceAllocation:Lease</c>.
/// </summary>
public sealed class ResourceAllocationLeaseOptions
{
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(1);

    public TimeSpan LeaseDuration { get; set; } = TemporaryLeaseDefaults.AcquireLeaseDuration;

    public void Validate()
    {
        OptionsValidation.RequirePositive(HeartbeatInterval, nameof(HeartbeatInterval));
        OptionsValidation.RequirePositive(LeaseDuration, nameof(LeaseDuration));
        // A lease no longer than the heartbeat would lapse between two renewals.
        if (HeartbeatInterval >= LeaseDuration)
        {
            throw new InvalidOperationException(
                $"{nameof(HeartbeatInterval)} must be shorter than {nameof(LeaseDuration)} " +
                $"(HeartbeatInterval={HeartbeatInterval}, LeaseDuration={LeaseDuration}).");
        }
    }
}
