namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// A compact catalog row for one Workflow. Small enough for a picker to hold a long list,
/// unlike the full definition.
/// </summary>
public sealed record WorkflowSummary(
    Guid Id,
    string Name,
    string? Description,
    bool IsArchived,
    Guid? CurrentPublishedRevisionId,
    DateTimeOffset CreatedAt);

/// <summary>
/// One Workflow revision, for a picker: its Workflow's name and where the revision sits in that
/// lineage, with the Id an Agent launch needs.
/// </summary>
public sealed record WorkflowRevisionSelection(
    Guid WorkflowId,
    Guid RevisionId,
    string WorkflowName,
    int RevisionNumber,
    DateTimeOffset CreatedAt);
