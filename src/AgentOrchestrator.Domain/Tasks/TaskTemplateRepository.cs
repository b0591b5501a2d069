using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Tasks;

/// <summary>
/// A repository a task template binds; the counterpart of a workflow draft step's repository link.
/// </summary>
public sealed class TaskTemplateRepository : Entity
{
    private TaskTemplateRepository() { }

    public required Guid TaskTemplateId { get; init; }
    public required Guid RepositoryId { get; init; }

    public static TaskTemplateRepository Create(Guid taskTemplateId, Guid repositoryId) =>
        new() { TaskTemplateId = taskTemplateId, RepositoryId = repositoryId };
}
