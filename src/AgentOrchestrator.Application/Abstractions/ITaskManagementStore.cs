/*
 * Reads development tasks one at a time by id or as paged summaries, either per project or recent,
 * and registers new tasks through a synchronous Add.
 */
using AgentOrchestrator.Domain.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public interface ITaskManagementStore
{
    Task<DevelopmentTask> GetTaskAsync(Guid taskId, CancellationToken cancellationToken = default);
    Task<Page<ProjectTaskSummary>> ListProjectTasksAsync(
        Guid projectId, int limit, int offset, Guid? visibleToUserId = null,
        bool includeOwnerRestricted = false,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Recent tasks are scoped by a CallerProjectAccess value rather than by a single project id.
    /// </summary>
    Task<Page<RecentTaskSummary>> ListRecentTasksAsync(
        CallerProjectAccess access, int limit, int offset, Guid? visibleToUserId = null,
        CancellationToken cancellationToken = default);
    void Add(DevelopmentTask task);
}
