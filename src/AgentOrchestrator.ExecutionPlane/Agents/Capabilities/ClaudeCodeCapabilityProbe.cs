using AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>Probes the Claude Code CLI; its executable comes from the adapter's options when registered.</summary>
public sealed class ClaudeCodeCapabilityProbe(IProcessExecutor processExecutor, ClaudeCodeOptions? options = null)
    : CliCapabilityProbe(processExecutor, AgentDefinitions.ClaudeCode, (options ?? new ClaudeCodeOptions()).ExecutablePath, "ANTHROPIC_API_KEY");
