/*
 * Loads task templates singly or as project pages, and registers new templates and their
 * repository links through two Add overloads.
 */
using AgentOrchestrator.Domain.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public interface ITaskTemplateStore
{
    Task<TaskTemplate> GetTemplateAsync(Guid templateId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// A separate load is kept for editing, apart from GetTemplateAsync.
    /// </summary>
    Task<TaskTemplate> GetTemplateForUpdateAsync(Guid templateId,
        CancellationToken cancellationToken = default);
    Task<Page<TaskTemplate>> ListProjectTemplatesAsync(Guid projectId, int limit, int offset,
        CancellationToken cancellationToken = default);
    void Add(TaskTemplate taskTemplate);
    void Add(TaskTemplateRepository repositoryLink);
}
