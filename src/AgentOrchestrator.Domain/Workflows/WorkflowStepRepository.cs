/*
 * Links one task step to one repository within a project. The factory copies the three ids without
 * checks; CreateTask supplies ids it has already validated.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>One selected repository on a workflow task step revision.</summary>
public sealed class WorkflowStepRepository : Entity
{
    private WorkflowStepRepository() { }

    public required Guid WorkflowStepId { get; init; }

    public required Guid ProjectId { get; init; }

    public required Guid RepositoryId { get; init; }

    public static WorkflowStepRepository Create(Guid workflowStepId, Guid projectId, Guid repositoryId)
        => new() { WorkflowStepId = workflowStepId, ProjectId = projectId, RepositoryId = repositoryId };
}
