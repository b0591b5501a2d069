using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Domain.Tasks;

/// <summary>
/// A reusable task shape in one project. Every change compares the caller's Version first and
/// bumps it on success, so a stale caller gets a Conflict and nothing changes.
/// </summary>
public sealed class TaskTemplate : Entity
{
    private readonly List<TaskTemplateRepository> _repositoryLinks = [];

    private TaskTemplate()
    {
    }

    public required Guid ProjectId { get; init; }
    public string Title { get; private set; } = null!;
    public string Instructions { get; private set; } = null!;
    public IReadOnlyList<Guid> RequestedAgentIds { get; private set; } = [];
    public IReadOnlyList<Guid> RepositoryIds => _repositoryLinks.Select(x => x.RepositoryId).ToArray();
    public Guid? PreferredAgentResourceId { get; private set; }
    public bool IsArchived { get; private set; }
    public int Version { get; private set; } = 1;

    /// <summary>
    /// The current repository links; every update creates them anew, to be staged for insert.
    /// </summary>
    public IReadOnlyList<TaskTemplateRepository> RepositoryLinks => _repositoryLinks;

    public static TaskTemplate Create(
        Guid projectId,
        string title,
        string instructions,
        IReadOnlyList<Guid> requestedAgentIds,
        IReadOnlyList<Guid> repositoryIds,
        Guid? preferredAgentResourceId)
    {
        if (projectId == Guid.Empty) throw new ArgumentException("ProjectId is required.", nameof(projectId));

        var template = new TaskTemplate { ProjectId = projectId };
        template.Apply(title, instructions, requestedAgentIds, repositoryIds, preferredAgentResourceId);
        return template;
    }

    public Result Update(
        int expectedVersion,
        string title,
        string instructions,
        IReadOnlyList<Guid> requestedAgentIds,
        IReadOnlyCollection<Guid> repositoryIds,
        Guid? preferredAgentResourceId)
    {
        var error = CheckEditable(expectedVersion);
        if (error is not null)
        {
            return Result.Failure(error);
        }

        try
        {
            Apply(title, instructions, requestedAgentIds, repositoryIds.ToArray(), preferredAgentResourceId);
        }
        catch (ArgumentException exception)
        {
            return Result.Failure(DomainError.Validation(exception.Message));
        }

        Version++;
        return Result.Success();
    }

    public Result Archive(int expectedVersion)
    {
        var error = CheckEditable(expectedVersion);
        if (error is not null)
        {
            return Result.Failure(error);
        }

        IsArchived = true;
        Version++;
        return Result.Success();
    }

    private DomainError? CheckEditable(int expectedVersion)
    {
        if (expectedVersion != Version)
        {
            return DomainError.Conflict("The task template has changed.");
        }

        return IsArchived ? DomainError.Conflict("The task template is archived.") : null;
    }

    /// <summary>
    /// Validates everything before assigning anything, so a rejected change leaves the template as
    /// it was.
    /// </summary>
    private void Apply(
        string title,
        string instructions,
        IReadOnlyList<Guid> requestedAgentIds,
        IReadOnlyList<Guid> repositoryIds,
        Guid? preferredAgentResourceId)
    {
        var validatedTitle = WorkflowStep.ValidateTitle(title);
        var normalizedInstructions = WorkflowStep.NormalizeInstructions(instructions)
            ?? throw new ArgumentException("Instructions are required.", nameof(instructions));
        var agentIds = WorkflowStep.ValidateRequestedAgentIds(requestedAgentIds);
        var validatedRepositoryIds = WorkflowStep.ValidateRepositoryIds(repositoryIds ?? throw new ArgumentNullException(nameof(repositoryIds)));
        if (preferredAgentResourceId == Guid.Empty)
        {
            throw new ArgumentException("PreferredAgentResourceId must be null or a non-empty id.", nameof(preferredAgentResourceId));
        }

        Title = validatedTitle;
        Instructions = normalizedInstructions;
        RequestedAgentIds = agentIds;
        PreferredAgentResourceId = preferredAgentResourceId;
        _repositoryLinks.Clear();
        _repositoryLinks.AddRange(validatedRepositoryIds.Select(repositoryId => TaskTemplateRepository.Create(Id, repositoryId)));
    }
}
