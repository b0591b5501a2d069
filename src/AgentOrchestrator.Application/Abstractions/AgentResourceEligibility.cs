namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Eligibility = <c>IsEnabled</c> + healthy availability. Capability/access-mode scoping is not applied here.
/// </summary>
public static class AgentResourceEligibility
{
    /// <summary>
    /// Pure inputs-in / bool-out rule (no repository, clock, I/O, or credential access) so tests need no async or
    /// credential wiring. Eligible exactly when <paramref name="isEnabled"/> is <c>true</c> and the status is
    /// <see cref="AgentResourceAvailabilityStatus.Available"/>.
    /// </summary>
    public static bool IsEligible(bool isEnabled, AgentResourceAvailabilityStatus availabilityStatus) =>
        isEnabled && availabilityStatus == AgentResourceAvailabilityStatus.Available;

    /// <summary>
    /// Eligible iff <paramref name="isEnabled"/> is <c>true</c> and the snapshot is
    /// <see cref="AgentResourceAvailabilityStatus.Available"/>.
    /// </summary>
    public static bool IsEligible(bool isEnabled, AgentResourceAvailabilitySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return IsEligible(isEnabled, snapshot.Status);
    }
}
