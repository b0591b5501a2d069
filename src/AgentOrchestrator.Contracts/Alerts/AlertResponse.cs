using System;

namespace AgentOrchestrator.Contracts.Alerts;

/// <summary>
/// Response representing a persisted operations alert.
/// </summary>
/// <param name="Id">Alert unique identifier.</param>
/// <param name="Category">Categorical alert code string.</param>
/// <param name="Title">Concise operator-friendly title.</param>
/// <param name="Detail">Expanded human-readable explanation.</param>
/// <param name="ExecutionNodeId">Optional node unique identifier.</param>
/// <param name="AgentKey">Optional agent key.</param>
/// <param name="OccurredAt">UTC timestamp when the alert was recorded.</param>
/// <param name="ResolvedAt">UTC timestamp when the alert was resolved (or null).</param>
/// <param name="AcknowledgedAt">UTC timestamp when the alert was acknowledged (or null).</param>
public sealed record AlertResponse(
    Guid Id,
    string Category,
    string Title,
    string Detail,
    Guid? ExecutionNodeId,
    string? AgentKey,
    DateTimeOffset OccurredAt,
    DateTimeOffset? ResolvedAt,
    DateTimeOffset? AcknowledgedAt);
