using AgentOrchestrator.ExecutionPlane.Agents.CursorCli;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>Probes the Cursor CLI; its executable comes from the adapter's options when registered.</summary>
public sealed class CursorCliCapabilityProbe(IProcessExecutor processExecutor, CursorCliOptions? options = null)
    : CliCapabilityProbe(processExecutor, AgentDefinitions.CursorCli, (options ?? new CursorCliOptions()).ExecutablePath, "CURSOR_API_KEY");
