namespace AgentOrchestrator.LocalAgent;

/// <summary>A Control Plane answer that was received but holds no usable result.</summary>
public sealed class ControlPlaneException(string message) : Exception(message);
