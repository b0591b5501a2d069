namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>
/// Outcome of one probe. <paramref name="AuthKind"/> is <c>Subscription</c> or <c>ApiKey</c> when
/// the agent is available.
/// </summary>
public sealed record AgentCapabilityProbeResult(bool Available, string? AuthKind);
