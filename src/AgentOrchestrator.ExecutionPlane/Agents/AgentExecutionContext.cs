using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.ExecutionPlane.Workspaces;
using System.Linq;

namespace AgentOrchestrator.ExecutionPlane.Agents;

public sealed record AgentTaskSnapshot
{
    public AgentTaskSnapshot(Guid taskId, string title, string? description, IReadOnlyList<Guid> repositoryIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(repositoryIds);

        TaskId = taskId;
        // Only the title is trimmed; the description is kept exactly as given, including null.
        Title = title.Trim();
        Description = description;
        // An array input is wrapped, not copied, so later writes to that caller's array show
        // through; any other list is snapshotted with ToArray.
        RepositoryIds = Array.AsReadOnly(repositoryIds as Guid[] ?? repositoryIds.ToArray());
    }

    public Guid TaskId { get; init; }

    public string Title { get; init; }

    public string? Description { get; init; }

    public IReadOnlyList<Guid> RepositoryIds { get; init; }

    public static AgentTaskSnapshot Create(Guid taskId, string title, string? description = null, IEnumerable<Guid>? repositoryIds = null)
    {
        // Duplicates are removed here but not in the constructor, so only instances built through
        // Create are guaranteed distinct ids.
        return new AgentTaskSnapshot(taskId, title, description, (repositoryIds ?? []).Distinct().ToArray());
    }
}

public sealed record AgentExecutionContext(
    Guid ExecutionId,
    Guid AgentResourceId,
    string AgentKey,
    AgentTaskSnapshot Task,
    PhysicalWorkspace Workspace)
{
    /// <summary>
    /// Agent-backend execution settings for this run. Defaults to <see cref="AgentExecutionSettings.None"/>.
    /// </summary>
    public AgentExecutionSettings Settings { get; init; } = AgentExecutionSettings.None;

    /// <summary>
    /// Identifier of a persisted provider session to resume, if any.
    /// </summary>
    public string? ResumeFromSessionId { get; init; }

    /// <summary>
    /// Whether this run's provider session should be persisted for a later resume.
    /// </summary>
    public bool PersistProviderSession { get; init; }
}
