using AgentOrchestrator.ExecutionPlane.Agents.Codex;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>Probes the Codex CLI; its executable comes from the adapter's options when registered.</summary>
public sealed class CodexCapabilityProbe(IProcessExecutor processExecutor, CodexOptions? options = null)
    : CliCapabilityProbe(processExecutor, AgentDefinitions.Codex, (options ?? new CodexOptions()).ExecutablePath, "OPENAI_API_KEY");
