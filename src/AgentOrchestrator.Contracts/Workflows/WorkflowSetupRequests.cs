/*
 * Immutable request shapes for adding and updating human and task steps in a workflow draft, each
 * carrying the draft version the caller expects alongside nullable step fields.
 */
namespace AgentOrchestrator.Contracts.Workflows;

/// <summary>
/// DefaultResponseOnTimeout defaults to null, so callers may construct the request without passing
/// it.
/// </summary>
public sealed record AddWorkflowDraftHumanStepRequest(
    int ExpectedDraftVersion,
    bool? IsEntry,
    string? Title,
    string? Kind,
    string? Prompt,
    int? ResponseWindowSeconds,
    string? DefaultResponseOnTimeout = null);

public sealed record UpdateWorkflowDraftHumanStepRequest(
    int ExpectedDraftVersion,
    bool? IsEntry,
    string? Title,
    string? Kind,
    string? Prompt,
    int? ResponseWindowSeconds,
    string? DefaultResponseOnTimeout = null);

/// <summary>
/// Agent and repository ids are nullable read-only lists, so an omitted list stays distinct from an
/// empty one.
/// </summary>
public sealed record AddWorkflowDraftTaskStepRequest(
    int ExpectedDraftVersion,
    bool? IsEntry,
    string? Title,
    string? Instructions,
    IReadOnlyList<Guid>? RequestedAgentIds,
    IReadOnlyList<Guid>? RepositoryIds,
    Guid? PreferredAgentResourceId = null);

public sealed record UpdateWorkflowDraftTaskStepRequest(
    int ExpectedDraftVersion,
    bool? IsEntry,
    string? Title,
    string? Instructions,
    IReadOnlyList<Guid>? RequestedAgentIds,
    IReadOnlyList<Guid>? RepositoryIds,
    Guid? PreferredAgentResourceId = null);
