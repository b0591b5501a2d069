using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Domain.Usage;

/// <summary>
/// The tokens and estimated cost of one execution attempt, keyed by execution and attempt so
/// retries are told apart.
/// </summary>
public sealed class UsageRecord : Entity
{
    private UsageRecord()
    {
    }

    public required Guid ExecutionId { get; init; }
    public required int AttemptCount { get; init; }
    public required Guid TaskId { get; init; }
    public required Guid OrganizationId { get; init; }
    public required Guid AgentResourceId { get; init; }
    public required Guid AgentId { get; init; }
    public string? Model { get; private init; }
    public int? InputTokens { get; private init; }
    public int? OutputTokens { get; private init; }
    public decimal? EstimatedCostUsd { get; private init; }

    public static UsageRecord Capture(
        Execution execution,
        AgentResource resource,
        Agent agent,
        int? inputTokens,
        int? outputTokens,
        decimal? estimatedCostUsd)
    {
        ArgumentNullException.ThrowIfNull(execution);
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(agent);

        return new UsageRecord
        {
            ExecutionId = execution.Id,
            AttemptCount = execution.AttemptCount,
            TaskId = execution.TaskId,
            OrganizationId = resource.OrganizationId,
            AgentResourceId = resource.Id,
            AgentId = agent.Id,
            Model = resource.Model,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            EstimatedCostUsd = estimatedCostUsd
        };
    }
}
