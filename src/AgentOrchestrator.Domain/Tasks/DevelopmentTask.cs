using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Domain.Tasks;

/// <summary>
/// A unit of development work in one project, run by one of the requested agents. Create throws
/// <see cref="ArgumentException"/> on shape problems, with the rules of a workflow task step.
/// </summary>
public sealed class DevelopmentTask : Entity
{
    private DevelopmentTask()
    {
    }

    public required Guid ProjectId { get; init; }
    public required string Title { get; init; }
    public string? Description { get; private init; }
    public required IReadOnlyList<Guid> RequestedAgentIds { get; init; }
    public required IReadOnlyList<Guid> RepositoryIds { get; init; }
    public Guid? PreferredAgentResourceId { get; private init; }
    public DevelopmentTaskStatus Status { get; private set; } = DevelopmentTaskStatus.Ready;
    public Guid? SourceTaskTemplateId { get; private init; }
    public int? SourceTaskTemplateVersion { get; private init; }
    public Guid? CreatedByUserId { get; private init; }
    public Guid? CreatedByWorkflowStepRunId { get; private init; }
    public Guid? SourceTaskId { get; private init; }

    public static DevelopmentTask Create(
        Guid projectId,
        IReadOnlyList<Guid> requestedAgentIds,
        string title,
        string? instructions,
        IReadOnlyCollection<Guid> repositoryIds,
        Guid? preferredAgentResourceId,
        Guid? templateId = null,
        int? templateVersion = null,
        Guid? createdByUserId = null,
        Guid? createdByWorkflowStepRunId = null,
        Guid? sourceTaskId = null)
    {
        if (projectId == Guid.Empty) throw new ArgumentException("ProjectId is required.", nameof(projectId));
        if (preferredAgentResourceId == Guid.Empty) throw new ArgumentException("PreferredAgentResourceId must be null or a non-empty id.", nameof(preferredAgentResourceId));
        if (templateId.HasValue != templateVersion.HasValue) throw new ArgumentException("TemplateId and TemplateVersion must both be set or both be null.", nameof(templateId));

        return new DevelopmentTask
        {
            ProjectId = projectId,
            Title = WorkflowStep.ValidateTitle(title),
            Description = WorkflowStep.NormalizeInstructions(instructions),
            RequestedAgentIds = WorkflowStep.ValidateRequestedAgentIds(requestedAgentIds),
            RepositoryIds = WorkflowStep.ValidateRepositoryIds(repositoryIds ?? throw new ArgumentNullException(nameof(repositoryIds))),
            PreferredAgentResourceId = preferredAgentResourceId,
            SourceTaskTemplateId = templateId,
            SourceTaskTemplateVersion = templateVersion,
            CreatedByUserId = createdByUserId,
            CreatedByWorkflowStepRunId = createdByWorkflowStepRunId,
            SourceTaskId = sourceTaskId
        };
    }

    /// <summary>
    /// Creates a task with a caller-assigned id, such as one rebuilt from a claim.
    /// </summary>
    public static DevelopmentTask Register(
        Guid id,
        Guid projectId,
        IReadOnlyList<Guid> requestedAgentIds,
        string title,
        string? instructions,
        IReadOnlyCollection<Guid> repositoryIds)
    {
        if (id == Guid.Empty) throw new ArgumentException("Task id is required.", nameof(id));

        var task = Create(projectId, requestedAgentIds, title, instructions, repositoryIds, preferredAgentResourceId: null);
        task.Id = id;
        return task;
    }
}
