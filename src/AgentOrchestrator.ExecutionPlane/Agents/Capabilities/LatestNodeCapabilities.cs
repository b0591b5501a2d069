namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>
/// The most recent capability snapshot of this machine: published by detection, read by reporting
/// on another thread.
/// </summary>
public sealed class LatestNodeCapabilities
{
    private NodeCapabilitySnapshot? _current;

    /// <summary>Null until the first detection has been published.</summary>
    public NodeCapabilitySnapshot? Current => Volatile.Read(ref _current);

    public void Publish(NodeCapabilitySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Volatile.Write(ref _current, snapshot);
    }
}
