using AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>Probes the GitHub Copilot CLI; its executable comes from the adapter's options when registered.</summary>
public sealed class CopilotCliCapabilityProbe(IProcessExecutor processExecutor, CopilotCliOptions? options = null)
    : CliCapabilityProbe(processExecutor, AgentDefinitions.CopilotCli, (options ?? new CopilotCliOptions()).ExecutablePath, "COPILOT_PROVIDER_API_KEY");
