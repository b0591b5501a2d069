/*
 * Records one availability reading for an agent resource: its status, when it was observed, and an
 * optional reason. The factory methods stamp ObservedAt with the current UTC time.
 */
namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// A point-in-time availability observation for one agent resource.
/// </summary>
public sealed record AgentResourceAvailabilitySnapshot(
    Guid AgentResourceId,
    AgentResourceAvailabilityStatus Status,
    DateTimeOffset ObservedAt,
    string? Reason = null)
{
    /// <summary>
    /// Optional, and settable only through an object initializer. None of the factories here assign
    /// it, so it stays null unless a caller supplies it.
    /// </summary>
    public DateTimeOffset? RateLimitedUntil { get; init; }

    public static AgentResourceAvailabilitySnapshot Unknown(Guid agentResourceId, string? reason = null) =>
        new(agentResourceId, AgentResourceAvailabilityStatus.Unknown, DateTimeOffset.UtcNow, reason);

    public static AgentResourceAvailabilitySnapshot Available(Guid agentResourceId, string? reason = null) =>
        new(agentResourceId, AgentResourceAvailabilityStatus.Available, DateTimeOffset.UtcNow, reason);

    /// <summary>An unavailable observation; a blank reason becomes <c>Unavailable</c>, otherwise it is trimmed.</summary>
    public static AgentResourceAvailabilitySnapshot Unavailable(Guid agentResourceId, string reason) =>
        new(
            agentResourceId,
            AgentResourceAvailabilityStatus.Unavailable,
            DateTimeOffset.UtcNow,
            string.IsNullOrWhiteSpace(reason) ? "Unavailable" : reason.Trim());
}
