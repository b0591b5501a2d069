using System.Collections.Concurrent;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Process-scoped <see cref="IAgentResourceAvailabilityProvider"/> for tests, local development, and bootstrap wiring.
/// <para>
/// Stores per-resource observed status; missing entries resolve as
/// <see cref="AgentResourceAvailabilityStatus.Unknown"/>. Snapshots are timestamped at
/// read time so callers never observe stale timestamps that lag adapter-side mutations. Thread-safe via
/// a <see cref="ConcurrentDictionary{TKey,TValue}"/>.
/// </para>
/// </summary>
public sealed class InMemoryAgentResourceAvailabilityProvider : IAgentResourceAvailabilityProvider
{
    /// <summary>
    /// Keyed by resource id; a later Set for the same id replaces the earlier observation.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Stored> _entries = new();

    /// <summary>Records an observed availability state for <paramref name="agentResourceId"/>.</summary>
    public void Set(Guid agentResourceId, AgentResourceAvailabilityStatus status, string? reason = null)
    {
        if (agentResourceId == Guid.Empty)
        {
            throw new ArgumentException("AgentResourceId is required.", nameof(agentResourceId));
        }

        // Rejects casts of undefined integers so that only named statuses are ever stored and
        // switched on in NormalizeReason.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        _entries[agentResourceId] = new Stored(status, NormalizeReason(status, reason));
    }

    /// <summary>Clears any previously observed snapshot for <paramref name="agentResourceId"/>.</summary>
    public void Clear(Guid agentResourceId) => _entries.TryRemove(agentResourceId, out _);

    /// <inheritdoc />
    public Task<AgentResourceAvailabilitySnapshot> GetAvailabilityAsync(Guid agentResourceId, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before any lookup, so a cancelled token throws even for an empty
        // or unknown id.
        cancellationToken.ThrowIfCancellationRequested();

        if (agentResourceId == Guid.Empty)
        {
            // An empty id yields an Unknown snapshot instead of throwing, unlike Set, which
            // rejects it.
            return Task.FromResult(AgentResourceAvailabilitySnapshot.Unknown(agentResourceId, "AgentResourceId is required."));
        }

        if (!_entries.TryGetValue(agentResourceId, out Stored? stored))
        {
            return Task.FromResult(AgentResourceAvailabilitySnapshot.Unknown(agentResourceId, "No availability observation configured."));
        }

        // The timestamp is taken at read time, not when Set ran, so repeated reads of one entry
        // carry different times.
        return Task.FromResult(new AgentResourceAvailabilitySnapshot(
            agentResourceId,
            stored.Status,
            DateTimeOffset.UtcNow,
            stored.Reason));
    }

    /// <summary>
    /// A blank reason falls back by status: Available gets null, Unavailable gets "Unavailable",
    /// anything else "Unknown"; a supplied reason is trimmed.
    /// </summary>
    private static string? NormalizeReason(AgentResourceAvailabilityStatus status, string? reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? status switch
            {
                AgentResourceAvailabilityStatus.Available => null,
                AgentResourceAvailabilityStatus.Unavailable => "Unavailable",
                _ => "Unknown"
            }
            : reason.Trim();

    private sealed record Stored(AgentResourceAvailabilityStatus Status, string? Reason);
}
