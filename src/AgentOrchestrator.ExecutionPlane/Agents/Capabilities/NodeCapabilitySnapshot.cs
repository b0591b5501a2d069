/*
 * Records the agent keys a node can run, when they were observed, and a string-to-string map of
 * auth kinds.
 */
namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

public sealed record NodeCapabilitySnapshot(
    IReadOnlyList<string> AgentKeys,
    DateTimeOffset ObservedAt,
    IReadOnlyDictionary<string, string> AuthKinds)
{
    /// <summary>
    /// Leaves AuthKinds as a new empty dictionary.
    /// </summary>
    public NodeCapabilitySnapshot(IReadOnlyList<string> agentKeys, DateTimeOffset observedAt)
        : this(agentKeys, observedAt, new Dictionary<string, string>())
    {
    }
}
