/*
 * Answers lookups for tasks, projects, agents, agent resources and repositories with null, or with
 * an empty array for the agent-resource list. Each method first checks its cancellation token.
 * None of them is async, so a cancelled token throws OperationCanceledException straight out of
 * the call instead of returning a faulted task. No identifier or organization argument affects the
 * outcome.
 */
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.Domain.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Placeholder catalog until persistence is wired.
/// </summary>
public sealed class NullExecutionCoordinationCatalog : IExecutionCoordinationCatalog
{
    public Task<DevelopmentTask?> GetTaskAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<DevelopmentTask?>(null);
    }

    public Task<Project?> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<Project?>(null);
    }

    public Task<AgentResource?> GetAgentResourceAsync(Guid agentResourceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<AgentResource?>(null);
    }

    public Task<IReadOnlyList<AgentResource>> ListAgentResourcesAsync(Guid organizationId, Guid agentId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Array.Empty returns a cached empty array, so repeated calls allocate nothing new.
        return Task.FromResult<IReadOnlyList<AgentResource>>(Array.Empty<AgentResource>());
    }

    public Task<Agent?> GetAgentAsync(Guid agentId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<Agent?>(null);
    }

    public Task<Repository?> GetRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<Repository?>(null);
    }
}
