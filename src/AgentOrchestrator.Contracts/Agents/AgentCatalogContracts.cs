/*
 * Immutable records define the request and response shapes for agents and their per-organization
 * resources, and AgentResourceResponse links each resource to an organization and an agent by id.
 */
using AgentOrchestrator.Contracts.Common;

namespace AgentOrchestrator.Contracts.Agents;

public sealed record AgentResponse(
    Guid Id,
    string Name,
    string Key,
    string Family,
    string Description);

public sealed record AgentResourceResponse(
    Guid Id,
    Guid OrganizationId,
    Guid AgentId,
    string DisplayName,
    string Description,
    string AccessMode,
    bool IsEnabled,
    string Model,
    string ExecutionMode,
    string ReasoningEffort,
    Guid? ExecutionNodeId,
    Guid? OwnerUserId,
    bool IsPooledServiceAccount);

public sealed record BindAgentResourceNodeRequest(Guid? ExecutionNodeId);

public sealed record AssignAgentResourceOwnerRequest(Guid? OwnerUserId);

/// <summary>
/// Settings a caller leaves out stay null here, because each of the last six parameters defaults to
/// null; the record also implements IOrganizationScopedRequest.
/// </summary>
public sealed record CreateAgentResourceRequest(
    Guid OrganizationId,
    string DisplayName,
    string AccessMode,
    string Description,
    string? Model = null,
    string? ExecutionMode = null,
    string? ReasoningEffort = null,
    string? CredentialReferenceId = null,
    Guid? OwnerUserId = null,
    bool? IsPooledServiceAccount = null) : IOrganizationScopedRequest;
