using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Lookups of tasks, projects, agents and repositories that execution coordination reads; the Get
/// methods return null when nothing is found.
/// </summary>
public interface IExecutionCoordinationCatalog
{
    Task<DevelopmentTask?> GetTaskAsync(
        Guid taskId,
        CancellationToken cancellationToken = default);

    Task<Project?> GetProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default);

    Task<AgentResource?> GetAgentResourceAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scoped by both organization and agent, so one agent's resources in another organization are
    /// not returned.
    /// </summary>
    Task<IReadOnlyList<AgentResource>> ListAgentResourcesAsync(
        Guid organizationId,
        Guid agentId,
        CancellationToken cancellationToken = default);

    Task<Agent?> GetAgentAsync(
        Guid agentId,
        CancellationToken cancellationToken = default);

    Task<Repository?> GetRepositoryAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the WorkflowStep that dispatched the Given Task (i.e. the
    /// inbound edge), joined to its parent Workflow for context. Null when
    /// the Task was created outside a Workflow (direct API/console call).
    /// This lets a downstream agent (e.g. the implement agent) recover the
    /// Workflow run's root input — the outcome/BRD that started the run —
    /// so it acts on the actual outcome instead of the per-step prompt.
    /// </summary>
    Task<WorkflowStepContext?> GetInboundWorkflowContextAsync(
        Guid taskId,
        CancellationToken cancellationToken = default) => Task.FromResult<WorkflowStepContext?>(null);

    /// <summary>
    /// Returns the originating outcome (Workflow.GeneratingInput, e.g. the
    /// BRD the agent matrix was generated from) for the Workflow run that
    /// dispatched this Task — located via the Task's inbound WorkflowStep —
    /// or null when there is no parent run or no captured input. Lets the
    /// implement agent act on the run's outcome instead of the per-step
    /// prompt.
    /// </summary>
    Task<string?> GetRootWorkflowInputAsync(
        Guid taskId,
        CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
}
