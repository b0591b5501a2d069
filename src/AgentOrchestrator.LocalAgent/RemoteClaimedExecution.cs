using AgentOrchestrator.Contracts.Executions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// One claim response rebuilt as the domain objects the coordinator loads, each under the id the
/// Control Plane gave it, so reports, renewals and releases name the claimed execution and allocation.
/// </summary>
internal sealed class RemoteClaimedExecution
{
    private RemoteClaimedExecution(Execution execution, DevelopmentTask task, Project project, AgentResource resource, Agent agent,
        IReadOnlyDictionary<Guid, Repository> repositories, WorkflowStepContext? inboundContext, string? rootInput, ResourceAllocation allocation)
        => (Execution, Task, Project, Resource, Agent, Repositories, InboundContext, RootInput, Allocation)
            = (execution, task, project, resource, agent, repositories, inboundContext, rootInput, allocation);

    public Guid ExecutionId => Execution.Id;
    public Execution Execution { get; }
    public DevelopmentTask Task { get; }
    public Project Project { get; }
    public AgentResource Resource { get; }
    public Agent Agent { get; }
    public IReadOnlyDictionary<Guid, Repository> Repositories { get; }
    public WorkflowStepContext? InboundContext { get; }
    public string? RootInput { get; }
    public ResourceAllocation Allocation { get; }

    /// <summary>The claim's lease token, which the Control Plane checks together with the attempt.</summary>
    public Guid LeaseId => Allocation.LeaseToken;
    public int Attempt => Execution.AttemptCount;

    /// <summary>
    /// Enum values arrive as their names, in any case. The execution stays Pending with its
    /// workspace Requested, which is where the coordinator takes it up.
    /// </summary>
    public static RemoteClaimedExecution Create(ClaimedExecutionResponse claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        var coordination = claim.Coordination;
        // The execution, workspace, task, resource and allocation below all reuse ids from the
        // claim and never mint new ones.
        var execution = Execution.Register(claim.ExecutionId, claim.TaskId, claim.AgentResourceId);
        var workspace = Workspace.Register(coordination.WorkspaceId, claim.ExecutionId);
        // Enum.Parse throws on a name outside the enum, so one unknown revision kind fails the
        // whole claim rather than skipping that repository.
        foreach (var binding in coordination.Repositories)
            workspace.AddRepository(binding.RepositoryId, new RepositoryRevision(
                Enum.Parse<RepositoryRevisionKind>(binding.RequestedRevisionKind, ignoreCase: true), binding.RequestedRevisionValue));
        execution.AssignWorkspace(workspace);
        execution.ContinueFromSession(coordination.ResumeFromSessionId, coordination.ResumeFromAgentKey);

        var resource = AgentResource.Register(claim.AgentResourceId, coordination.OrganizationId, coordination.AgentId, coordination.AgentKey,
            Enum.Parse<AgentAccessMode>(coordination.AgentAccessMode, ignoreCase: true), coordination.AgentModel,
            coordination.AgentExecutionMode is { } mode ? Enum.Parse<AgentExecutionMode>(mode, ignoreCase: true) : null,
            coordination.AgentReasoningEffort, coordination.AgentCredentialReferenceId);
        // Without an inbound context nothing is parsed; with one, an unknown outcome name throws
        // like the other enums.
        var inbound = coordination.InboundContext is { } context
            ? new WorkflowStepContext(context.PredecessorWorkflowStepId, context.PredecessorWorkflowStepRunId,
                Enum.Parse<WorkflowOutcome>(context.PredecessorOutcome, ignoreCase: true), context.Summary,
                new ExecutionResultArtifacts(context.PullRequestUrl), context.Truncated)
            : null;
        return new RemoteClaimedExecution(
            execution,
            DevelopmentTask.Register(claim.TaskId, coordination.ProjectId, [coordination.AgentId], coordination.TaskTitle,
                coordination.TaskDescription, coordination.TaskRepositoryIds.ToArray()),
            Project.Register(coordination.ProjectId, coordination.OrganizationId),
            resource,
            new Agent(coordination.AgentId, BuiltInAgentCatalog.SeededAt),
            coordination.Repositories.ToDictionary(x => x.RepositoryId, x => Repository.Register(x.RepositoryId, x.Name, x.CloneUrl, x.DefaultBranch)),
            inbound,
            coordination.RootInput,
            ResourceAllocation.Register(claim.AllocationId, coordination.OrganizationId, claim.AgentResourceId, claim.ExecutionId,
                claim.LeaseExpiresAt, claim.LeaseToken));
    }
}
