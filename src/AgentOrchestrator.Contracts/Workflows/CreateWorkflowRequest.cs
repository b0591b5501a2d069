/*
 * Record of inputs for creating a workflow within a project; Description may be null.
 */
using AgentOrchestrator.Contracts.Common;

namespace AgentOrchestrator.Contracts.Workflows;

public sealed record CreateWorkflowRequest(
    Guid ProjectId,
    string Name,
    string? Description) : IProjectScopedRequest;
