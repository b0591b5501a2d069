/*
 * Keeps every entity the example touches in one dictionary keyed by id, and answers each store,
 * catalog and unit-of-work interface the application services ask for from that same table. Seed
 * places the host's own data without counting it, while the typed Add overloads and AddAsync store
 * and count, so SaveChangesAsync reports only what the services themselves added. Lookups filter
 * the table by runtime type, so an id that belongs to an entity of another type reads as missing.
 * Reads see an added entity straight away, whether or not SaveChangesAsync has run since.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Identity;
using AgentOrchestrator.Domain.Organizations;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Examples.ApplicationHost;

/// <summary>
/// The host's stores for this example, all in one process-local table keyed by entity id. Only the
/// members the example's calls reach do work; the others throw <see cref="NotSupportedException"/>.
/// Added entities are kept at once; <see cref="SaveChangesAsync"/> reports how many were added since
/// the last save.
/// </summary>
public sealed class InMemoryHostStore :
    IWorkflowStore, IWorkflowRunStore, ITaskManagementStore, ITaskTemplateStore, IExecutionRepository,
    IProjectRepositoryManagementStore, IAgentResourceManagementStore, IExecutionCoordinationCatalog,
    IInteractionAlertService, IUnitOfWork
{
    /// <summary>
    /// One table shared by every entity type; a later entry with the same id replaces the earlier
    /// one, whichever interface stored it.
    /// </summary>
    private readonly Dictionary<Guid, Entity> _entities = [];
    /// <summary>
    /// Number of counting Add calls since the last SaveChangesAsync; Seed never touches it.
    /// Replacing an existing id still counts, so adding the same entity twice makes 2.
    /// </summary>
    private int _added;

    /// <summary>Puts the host's own data (organizations, projects, agents, resources) in place.</summary>
    public void Seed(params Entity[] entities)
    {
        // Indexer assignment rather than Dictionary.Add, so seeding an id twice keeps the last
        // entity instead of throwing; nothing here is counted toward SaveChangesAsync.
        foreach (var entity in entities)
            _entities[entity.Id] = entity;
    }

    /// <summary>
    /// Scans the whole table on each call and keeps entries whose runtime type matches T, so the
    /// result reflects every seed and add made so far; order follows the dictionary's enumeration.
    /// </summary>
    public IEnumerable<T> All<T>() => _entities.Values.OfType<T>();

    /// <summary>
    /// Yields null both for an unknown id and for an id held by an entity of another type, because
    /// the as cast does not throw.
    /// </summary>
    private T? Find<T>(Guid id) where T : Entity => _entities.GetValueOrDefault(id) as T;

    /// <summary>
    /// Shared path for every counting write: each typed Add overload and AddAsync end here.
    /// </summary>
    private void Add(Entity entity)
    {
        // Store first, then count; for example, adding a workflow, a revision and a run raises the
        // count from 0 to 3.
        _entities[entity.Id] = entity;
        _added++;
    }

    // Reached by the services the example calls.
    public Task<Workflow> GetWorkflowAsync(Guid workflowId, CancellationToken cancellationToken = default) => Task.FromResult(Find<Workflow>(workflowId)!);
    /// <summary>
    /// The update read reuses the plain read: Find hands back the instance held in the table, so
    /// changes a service makes to it are already in place without a separate tracked copy.
    /// </summary>
    public Task<Workflow> GetWorkflowForUpdateAsync(Guid workflowId, CancellationToken cancellationToken = default) => GetWorkflowAsync(workflowId, cancellationToken);
    /// <summary>
    /// Counts the workflow's own Revisions collection, not the WorkflowRevision entries in the
    /// table; an unknown id gives 0 rather than a failure.
    /// </summary>
    public Task<int> GetRevisionCountAsync(Guid workflowId, CancellationToken cancellationToken = default) => Task.FromResult(Find<Workflow>(workflowId)?.Revisions.Count ?? 0);
    // No step of this example nests a workflow, so there is never a closure to resolve.
    public Task<IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot>> ResolveNestedClosureAsync(IEnumerable<Guid> rootRevisionIds, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot>>(new Dictionary<Guid, WorkflowNestedTargetSnapshot>());
    /// <summary>
    /// Each overload casts to Entity so the call binds to the private counting Add; without the
    /// cast it would resolve to itself and recurse.
    /// </summary>
    public void Add(Workflow workflow) => Add((Entity)workflow);
    public void Add(WorkflowDraftStep draftStep) => Add((Entity)draftStep);
    public void Add(WorkflowDraftEdge draftEdge) => Add((Entity)draftEdge);
    public void Add(WorkflowRevision revision) => Add((Entity)revision);
    public void Add(WorkflowRun run) => Add((Entity)run);
    public void Add(WorkflowStepRun stepRun) => Add((Entity)stepRun);
    public void Add(DevelopmentTask task) => Add((Entity)task);
    public void Add(TaskTemplate taskTemplate) => Add((Entity)taskTemplate);
    /// <summary>
    /// Template reads follow the workflow pattern: a direct lookup of the stored instance.
    /// </summary>
    public Task<TaskTemplate> GetTemplateAsync(Guid templateId, CancellationToken cancellationToken = default) => Task.FromResult(Find<TaskTemplate>(templateId)!);
    /// <summary>
    /// The nullable return type lets a missing execution reach the caller as null, so
    /// ExecutionCancellationService can turn it into NotFound.
    /// </summary>
    public Task<Execution?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => Task.FromResult(Find<Execution>(id));
    /// <summary>
    /// Completes synchronously: the execution is stored and counted before the returned task
    /// exists.
    /// </summary>
    public Task AddAsync(Execution execution, CancellationToken cancellationToken = default)
    {
        Add(execution);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Organizations and projects are read only from what Seed put in place.
    /// </summary>
    public Task<Organization> GetOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default) => Task.FromResult(Find<Organization>(organizationId)!);
    public Task<Project> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default) => Task.FromResult(Find<Project>(projectId)!);
    /// <summary>
    /// Unknown ids and ids of other entity types are dropped by OfType instead of yielding nulls,
    /// so the result can be shorter than agentIds; order follows agentIds and a repeated id repeats
    /// its agent.
    /// </summary>
    public Task<IReadOnlyList<Agent>> GetAgentsAsync(IReadOnlyCollection<Guid> agentIds, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<Agent>>(agentIds.Select(Find<Agent>).OfType<Agent>().ToArray());
    /// <summary>
    /// Returns null for a missing resource; CatalogCredentialResolver reaches this read through
    /// IExecutionCoordinationCatalog and turns that null into NotFound.
    /// </summary>
    public Task<AgentResource?> GetAgentResourceAsync(Guid agentResourceId, CancellationToken cancellationToken = default) => Task.FromResult(Find<AgentResource>(agentResourceId));
    /// <summary>
    /// Scans all resources on each call and keeps those matching both the organization and the
    /// agent; no match gives an empty array.
    /// </summary>
    public Task<IReadOnlyList<AgentResource>> ListAgentResourcesAsync(Guid organizationId, Guid agentId, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<AgentResource>>(All<AgentResource>().Where(resource => resource.OrganizationId == organizationId && resource.AgentId == agentId).ToArray());
    /// <summary>
    /// Nothing is written anywhere; the count is read and reset so the next save reports only later
    /// adds. For example, three adds followed by two saves report 3, then 0.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        var saved = _added;
        _added = 0;
        return Task.FromResult(saved);
    }

    // Not reached by the example.
    public Task<Workflow> GetWorkflowForDisplayAsync(Guid workflowId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Every member from here to the end throws NotSupportedException, so a service path that
    /// reaches one fails at once rather than working on empty data.
    /// </summary>
    public Task<WorkflowRevision> GetWorkflowRevisionAsync(Guid workflowId, Guid revisionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<WorkflowRevisionSelection>> ListProjectWorkflowRevisionsAsync(Guid projectId, int limit, int offset, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void Remove(WorkflowDraftEdge draftEdge) => throw new NotSupportedException();
    public void Add(WorkflowDraftStepRepository repositoryLink) => throw new NotSupportedException();
    public Task<bool> IsNestedByAnActiveParentAsync(Guid workflowId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<WorkflowSummary>> ListProjectWorkflowsAsync(Guid projectId, int limit, int offset, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<WorkflowRun?> GetRunAsync(Guid runId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<WorkflowRunDetail?> GetRunDetailAsync(Guid runId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void Add(WorkflowInteraction interaction) => throw new NotSupportedException();
    public Task<WorkflowRevisionEntryPoint?> GetRevisionEntryPointAsync(Guid workflowRevisionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<DevelopmentTask> GetTaskAsync(Guid taskId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<ProjectTaskSummary>> ListProjectTasksAsync(Guid projectId, int limit, int offset, Guid? visibleToUserId = null, bool includeOwnerRestricted = false, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<RecentTaskSummary>> ListRecentTasksAsync(CallerProjectAccess access, int limit, int offset, Guid? visibleToUserId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<TaskTemplate> GetTemplateForUpdateAsync(Guid templateId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<TaskTemplate>> ListProjectTemplatesAsync(Guid projectId, int limit, int offset, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public void Add(TaskTemplateRepository repositoryLink) => throw new NotSupportedException();
    public Task<bool> TryCancelIfPendingAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Repository> GetRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<Project>> ListProjectsAsync(CallerProjectAccess access, int limit, int offset, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<Repository>> ListRepositoriesAsync(IReadOnlySet<Guid> organizationIds, int limit, int offset, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<Repository>> ListProjectRepositoriesAsync(Guid projectId, int limit, int offset, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<Repository>> GetProjectRepositoriesAsync(Guid projectId, IReadOnlyCollection<Guid> repositoryIds, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Projects enter the table only through Seed; GetProjectAsync can read them, but this Add
    /// refuses.
    /// </summary>
    public void Add(Project project) => throw new NotSupportedException();
    public void Add(ProjectMembership membership) => throw new NotSupportedException();
    /// <summary>
    /// Repositories are neither stored nor read in this host.
    /// </summary>
    public void Add(Repository repository) => throw new NotSupportedException();
    public Task<Result> LinkRepositoryAsync(Guid projectId, Guid repositoryId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Result> UpdateProjectAsync(Guid projectId, string name, string? description, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Result> DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Result> UpdateRepositoryAsync(Guid repositoryId, string name, string cloneUrl, string defaultBranch, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Result> DeleteRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Result> UnlinkRepositoryAsync(Guid projectId, Guid repositoryId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<Agent>> ListAgentsAsync(int limit, int offset, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Agent> GetAgentAsync(Guid agentId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<Page<AgentResource>> ListResourcesAsync(Guid organizationId, Guid agentId, int limit, int offset, Guid? visibleToUserId = null, bool includeOwnerRestricted = true, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AgentResource> GetResourceAsync(Guid organizationId, Guid agentId, Guid resourceId, Guid? visibleToUserId = null, bool includeOwnerRestricted = true, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AgentResource> GetResourceByIdAsync(Guid organizationId, Guid resourceId, Guid? visibleToUserId = null, bool includeOwnerRestricted = true, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<bool> TryAssignOwnerIfMemberAsync(Guid organizationId, Guid agentId, Guid resourceId, Guid? ownerUserId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<AgentResource> GetResourceForUpdateAsync(Guid organizationId, Guid agentId, Guid resourceId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Agent resources likewise come only from Seed, even though GetAgentResourceAsync and
    /// ListAgentResourcesAsync serve them.
    /// </summary>
    public void Add(AgentResource resource) => throw new NotSupportedException();
    /// <summary>
    /// These share names and parameters with the public reads but have nullable returns, so they
    /// can only be implemented explicitly; calls made through IExecutionCoordinationCatalog throw
    /// even for projects, which GetProjectAsync serves.
    /// </summary>
    Task<DevelopmentTask?> IExecutionCoordinationCatalog.GetTaskAsync(Guid taskId, CancellationToken cancellationToken) => throw new NotSupportedException();
    Task<Project?> IExecutionCoordinationCatalog.GetProjectAsync(Guid projectId, CancellationToken cancellationToken) => throw new NotSupportedException();
    Task<Agent?> IExecutionCoordinationCatalog.GetAgentAsync(Guid agentId, CancellationToken cancellationToken) => throw new NotSupportedException();
    Task<Repository?> IExecutionCoordinationCatalog.GetRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken) => throw new NotSupportedException();
    /// <summary>
    /// Interaction alerts are neither raised nor resolved by this host.
    /// </summary>
    public Task RaiseAsync(WorkflowInteraction interaction, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task ResolveAsync(Guid organizationId, Guid workflowInteractionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}
