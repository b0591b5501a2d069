using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.ExecutionPlane.Agents;

/// <summary>
/// The resource-resolved execution configuration an agent attempt is handed — the single object an agent adapter branches on rather than
/// re-resolving resource, definition and argument defaults itself. Built from configuration (on disk these fields live on
/// <c>agent.deployment.yaml</c>); <see cref="None"/> is the documented all-null settings. An instance which sets none of the fields is treated
/// the same as none at all.
/// </summary>
/// <param name="Model">
/// Model the attempt asks the agent to use; <c>null</c> leaves the provider to the agent's own initial configuration (e.g.
/// <c>ApiAgentOptions.ModelDeploymentName</c>).
/// </param>
/// <param name="ExecutionMode">
/// Real execution-mode override; <c>null</c> keeps the agent's own configured behaviour. Today only API mode carries runtime options at all,
/// so this is honoured there (it selects which handler runs) — only exposed on <see cref="AgentOrchestrator.Domain.Agents.AgentResource"/>, never on
/// <see cref="AgentOrchestrator.Domain.Agents.AgentDefinition"/>.
/// </param>
/// <param name="ReasoningEffort">
/// Reasoning-effort hint (e.g. <c>"low"</c>, <c>"high"</c>); <c>null</c> leaves the provider's own default. No API provider option exists yet, so
/// today this is not honoured and <c>OrchestratorRunner</c> fails an attempt that sets it rather than accepting it; it is carried so a future
/// provider — e.g. Azure OpenAI reasoning models — can honour it without a new concept.
/// </param>
public sealed record AgentExecutionSettings(string? Model = null, AgentExecutionMode? ExecutionMode = null, string? ReasoningEffort = null)
{
    /// <summary>Resource-derived settings; every field is <paramref name="resource"/>'s own value, so an unset resource field is <c>null</c> rather than derived from its definition.</summary>
    public static AgentExecutionSettings FromResource(AgentResource? resource) =>
        resource is null ? None : new AgentExecutionSettings(resource.Model, resource.ExecutionMode, resource.ReasoningEffort);

    /// <summary>True when no setting is present — the documented all-null default.</summary>
    public bool IsEmpty => Model is null && ExecutionMode is null && ReasoningEffort is null;

    /// <summary>The documented default: every field unset, equivalent to an unconfigured agent.</summary>
    public static AgentExecutionSettings None { get; } = new(Model: null, ExecutionMode: null, ReasoningEffort: null);
}
