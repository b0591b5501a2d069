/*
 * A task template store that persists nothing: reads by id return null, the project listing is an
 * empty page with a total of zero, and each Add throws NotSupportedException.
 */
using AgentOrchestrator.Domain.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host has not configured task template persistence. Reads find nothing; writes
/// fail rather than silently discarding.
/// </summary>
public sealed class NullTaskTemplateStore : ITaskTemplateStore
{
    public Task<TaskTemplate?> GetTemplateAsync(Guid templateId, CancellationToken cancellationToken = default)
        => Task.FromResult<TaskTemplate?>(null);

    /// <summary>
    /// Also null, so an update sees a missing template the same way a read does.
    /// </summary>
    public Task<TaskTemplate?> GetTemplateForUpdateAsync(Guid templateId, CancellationToken cancellationToken = default)
        => Task.FromResult<TaskTemplate?>(null);

    public Task<Page<TaskTemplate>> ListProjectTemplatesAsync(
        Guid projectId,
        int limit,
        int offset,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new Page<TaskTemplate>(Array.Empty<TaskTemplate>(), 0));

    /// <summary>
    /// Throws at the call itself, not in a returned task, since Add is synchronous.
    /// </summary>
    public void Add(TaskTemplate taskTemplate) => throw new NotSupportedException("Persistence is not configured.");
    public void Add(TaskTemplateRepository repositoryLink) => throw new NotSupportedException("Persistence is not configured.");
}
