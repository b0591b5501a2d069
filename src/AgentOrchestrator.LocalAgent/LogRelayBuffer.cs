using AgentOrchestrator.Contracts.LocalAgents;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// A bounded, drop-oldest buffer between this machine's logging pipeline and the periodic
/// relay to the Control Plane.
/// </summary>
/// <remarks>
/// <para>Enqueue runs on whatever thread logs, so the lock is a plain
/// <see cref="System.Threading.Lock"/> held for a few instructions and never across an
/// await. On overflow the oldest entry is evicted (hot incidents stay visible) and counted
/// honestly: the drop count rides the next batch (<see cref="DrainAll"/>) and the Control
/// Plane's per-machine totals.</para>
/// </remarks>
public sealed class LogRelayBuffer
{
    private readonly int _capacity;
    private readonly System.Threading.Lock _gate = new();
    private readonly Queue<RelayedLogEntry> _entries = new();
    private long _droppedSinceLastDrain;

    public LogRelayBuffer(int capacity)
    {
        // A zero capacity would make every Enqueue evict before adding, so it is refused here.
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be positive.");
        }

        _capacity = capacity;
    }

    /// <summary>Thread-safe; evicts the oldest entry (and counts it) when full.</summary>
    public void Enqueue(RelayedLogEntry entry)
    {
        using (_gate.EnterScope())
        {
            // At capacity exactly one entry is evicted per enqueue, so the count never goes above
            // _capacity.
            if (_entries.Count >= _capacity)
            {
                _entries.Dequeue();
                _droppedSinceLastDrain++;
            }

            _entries.Enqueue(entry);
        }
    }

    /// <summary>
    /// Removes everything buffered along with the overflow count accumulated since the
    /// last drain, atomically: entries enqueued afterwards belong to the next batch and
    /// the next count.
    /// </summary>
    public (IReadOnlyList<RelayedLogEntry> Entries, long DroppedCount) DrainAll()
    {
        using (_gate.EnterScope())
        {
            // An empty buffer returns the shared empty array rather than allocating a new one.
            var entries = _entries.Count == 0
                ? Array.Empty<RelayedLogEntry>()
                : _entries.ToArray();
            var dropped = _droppedSinceLastDrain;
            _entries.Clear();
            _droppedSinceLastDrain = 0;
            return (entries, dropped);
        }
    }
}
