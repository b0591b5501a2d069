using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>
/// What a settings-less API-mode agent delegate — the ones <c>AgentBootstrap</c> registers only when <c>Anthropic:ApiKey</c> is unset — can actually
/// honour about resolved <see cref="AgentExecutionSettings"/>. Its process-wide default <see cref="AnthropicOptions"/> already matches the settings it
/// can honour, except <see cref="AgentExecutionSettings.ExecutionMode"/> (it may not match the process-wide <c>ApiAgentOptions.ExecutionMode</c>, e.g.
/// planning while the definition says unlimited) and <see cref="AgentExecutionSettings.ReasoningEffort"/> (no API provider option exists yet) — every
/// other set value, <see cref="AgentExecutionSettings.Model"/> included, is redundant with that default. <c>OrchestratorRunner</c> consults this shared
/// check for both the agents it built itself from the resolved settings and <see cref="ApiAgentExecutionSettingsPolicy"/>'s callers' passthrough
/// delegate, keeping the two identical.
/// </summary>
public static class ApiAgentExecutionSettingsPolicy
{
    /// <summary>
    /// Why these settings demand more than a settings-less API-mode agent delegate honours, or <c>null</c> when they are all expressible. Consult
    /// this on the <b>definition's</b> settings (<see cref="AgentOrchestrator.Domain.Agents.AgentDefinition.ExecutionDefaults"/>), never on the per-task
    /// <see cref="AgentResource"/> settings — a per-task narrowing dispatches the attempt to a different runtime agent entirely rather than
    /// consuming this delegate, so applying this to those would always reject them.
    /// </summary>
    public static string? DescribeUnsupported(AgentExecutionSettings? settings)
    {
        // No settings at all means nothing to reject, same as the all-null default.
        if (settings is null)
        {
            return null;
        }

        // Any explicit mode is rejected, even one that matches the process-wide default, because
        // the delegate cannot switch handlers.
        if (settings.ExecutionMode is { } mode)
        {
            // ExecutionMode is checked before ReasoningEffort, so when both are set only the mode
            // is reported.
            return $"AgentResource requests ExecutionMode '{mode}', which this API-mode agent cannot enforce.";
        }

        // Whitespace-only effort is treated as unset, so "  " passes while "low" is rejected.
        if (!string.IsNullOrWhiteSpace(settings.ReasoningEffort))
        {
            return "AgentResource requests a ReasoningEffort, which this API-mode agent cannot apply.";
        }

        // Model is deliberately not checked: a set Model is redundant with the process-wide
        // default and is accepted.
        return null;
    }
}
