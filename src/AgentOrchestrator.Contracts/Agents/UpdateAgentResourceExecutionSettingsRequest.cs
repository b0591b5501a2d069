/*
 * Immutable request record carrying three strings (model, execution mode and reasoning effort),
 * each nullable.
 */
namespace AgentOrchestrator.Contracts.Agents
{
    public sealed record UpdateAgentResourceExecutionSettingsRequest(
        string? Model,
        string? ExecutionMode,
        string? ReasoningEffort);
}
