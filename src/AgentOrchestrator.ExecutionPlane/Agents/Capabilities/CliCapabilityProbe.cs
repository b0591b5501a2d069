using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Capabilities;

/// <summary>
/// Probes a coding CLI by running its version command: a clean exit 0 within the timeout means it
/// is installed. It is reported as <c>ApiKey</c> when the provider's key variable is set, else as
/// <c>Subscription</c>.
/// </summary>
public abstract class CliCapabilityProbe(
    IProcessExecutor processExecutor,
    string agentKey,
    string executable,
    string apiKeyVariable) : IAgentCapabilityProbe
{
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);

    public string AgentKey => agentKey;

    public async Task<AgentCapabilityProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        var definition = new ProcessDefinition(
            Executable: executable,
            Arguments: ["--version"],
            WorkingDirectory: Path.GetTempPath(),
            Timeout: ProbeTimeout);

        var result = await processExecutor.ExecuteAsync(definition, NullProcessObserver.Instance, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Succeeded)
            return new AgentCapabilityProbeResult(false, null);

        var authKind = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(apiKeyVariable))
            ? "Subscription"
            : "ApiKey";
        return new AgentCapabilityProbeResult(true, authKind);
    }
}
