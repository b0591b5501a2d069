using AgentOrchestrator.Application.Abstractions;

namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>Periodic detection of the installed coding CLIs, bound from <c>CapabilityDetection</c>.</summary>
public sealed class CapabilityDetectionOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>Time between two detections after the one at startup.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(5);

    public void Validate() => OptionsValidation.RequirePositive(Interval, nameof(Interval));
}
