using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// A repository a human requests for one draft step, consumed by <see cref="WorkflowRevision.Create"/> into
/// the owned <see cref="WorkflowStepRepository"/> snapshot copied during the same authoring commit.
/// </summary>
public sealed class WorkflowDraftStepRepository : Entity
{
    private WorkflowDraftStepRepository() { }

    /// <summary>
    /// Carries ProjectId next to the repository id so the snapshot link at Save can be built from
    /// this row alone.
    /// </summary>
    public required Guid WorkflowDraftStepId { get; init; }
    public required Guid ProjectId { get; init; }
    public required Guid RepositoryId { get; init; }

    /// <summary>
    /// Does no validation of its own; callers pass ids already checked by
    /// WorkflowStep.ValidateRepositoryIds.
    /// </summary>
    public static WorkflowDraftStepRepository Create(Guid workflowDraftStepId, Guid projectId, Guid repositoryId) =>
        new()
        {
            WorkflowDraftStepId = workflowDraftStepId,
            ProjectId = projectId,
            RepositoryId = repositoryId,
        };
}
