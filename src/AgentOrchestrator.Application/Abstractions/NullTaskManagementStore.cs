using AgentOrchestrator.Domain.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured task persistence. Lists are empty; writes fail rather
/// than silently discarding.
/// </summary>
public sealed class NullTaskManagementStore : ITaskManagementStore
{
    /// <summary>
    /// A missing task is not signalled by null, so with no store the read fails in the returned task.
    /// </summary>
    public Task<DevelopmentTask> GetTaskAsync(Guid taskId, CancellationToken cancellationToken = default)
        => Task.FromException<DevelopmentTask>(new NotSupportedException("Persistence is not configured."));

    public Task<Page<ProjectTaskSummary>> ListProjectTasksAsync(
        Guid projectId,
        int limit,
        int offset,
        Guid? visibleToUserId = null,
        bool includeOwnerRestricted = false,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<ProjectTaskSummary>(Array.Empty<ProjectTaskSummary>(), 0));

    public Task<Page<RecentTaskSummary>> ListRecentTasksAsync(
        CallerProjectAccess access,
        int limit,
        int offset,
        Guid? visibleToUserId = null,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<RecentTaskSummary>(Array.Empty<RecentTaskSummary>(), 0));

    public void Add(DevelopmentTask task) => throw new NotSupportedException("Persistence is not configured.");
}
