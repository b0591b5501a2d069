/*
 * Records for creating, updating, archiving and reading task templates, and for applying one to a
 * workflow draft. Update, archive and apply requests carry the version the caller expects, which
 * pairs with the Version returned in the response.
 */
using AgentOrchestrator.Contracts.Common;

namespace AgentOrchestrator.Contracts.Tasks;

/// <summary>
/// Only request here that carries a ProjectId and implements IProjectScopedRequest.
/// </summary>
public sealed record CreateTaskTemplateRequest(
    Guid ProjectId,
    string Title,
    string Instructions,
    IReadOnlyList<Guid> RequestedAgentIds,
    IReadOnlyList<Guid> RepositoryIds,
    Guid? PreferredAgentResourceId = null) : IProjectScopedRequest;

public sealed record UpdateTaskTemplateRequest(
    int ExpectedVersion,
    string Title,
    string Instructions,
    IReadOnlyList<Guid> RequestedAgentIds,
    IReadOnlyList<Guid> RepositoryIds,
    Guid? PreferredAgentResourceId = null);

public sealed record ArchiveTaskTemplateRequest(int ExpectedVersion);

/// <summary>
/// IsEntry is nullable, so a caller can leave it unset instead of sending false.
/// </summary>
public sealed record ApplyTaskTemplateToWorkflowRequest(
    int ExpectedDraftVersion,
    bool? IsEntry);

public sealed record TaskTemplateResponse(
    Guid Id,
    Guid ProjectId,
    string Title,
    string Instructions,
    IReadOnlyList<Guid> RequestedAgentIds,
    IReadOnlyList<Guid> RepositoryIds,
    Guid? PreferredAgentResourceId,
    bool IsArchived,
    int Version);
