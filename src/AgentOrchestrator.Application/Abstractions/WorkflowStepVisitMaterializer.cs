using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Organizations;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// <see cref="WorkflowStepVisitMaterializer.MaterializeAsync"/>: turns one authored step into its
/// concrete per-visit value objects without persisting anything or applying any transition, for the
/// dispatch service's in-memory chain (one condition handler's whole branch). It dispatches on
/// <see cref="WorkflowStepTargetKind"/>. An agent step builds what a `TaskExecution` step physically is —
/// the step visit, its <see cref="DevelopmentTask"/> / <see cref="Execution"/> (the workspace built
/// across the step's repositories) — and `Human` builds what a human-response step physically is:
/// the step visit and its pending <see cref="WorkflowInteraction"/>, no Task/Execution (a response is
/// awaited, not executed).
/// </summary>
public static class WorkflowStepVisitMaterializer
{
    /// <summary>
    /// Validates and materializes one <see cref="WorkflowStep"/> visit without persisting or transitioning
    /// anything. Agent steps check payment, quota, repositories and agents and build a workspace. Human
    /// steps build a pending interaction. Nested-subworkflow steps allocate their child rows directly,
    /// threading <paramref name="rootWorkflowRunId"/> and `workflowRunDepth + 1`.
    /// </summary>
    public static Task<Result<MaterializedStepVisit>> MaterializeAsync(
        IProjectRepositoryManagementStore projectStore,
        IAgentResourceManagementStore agentStore,
        IWorkflowRunStore workflowRunStore,
        IExecutionQuotaService quotaService,
        IPaymentComplianceService paymentComplianceService,
        Guid organizationId,
        OrganizationTier organizationTier,
        DateTimeOffset? organizationPaymentOverdueSince,
        Guid projectId,
        WorkflowStep step,
        Guid workflowRunId,
        int workflowRunDepth,
        Guid rootWorkflowRunId,
        WorkflowStepContext? inboundContext,
        CancellationToken cancellationToken)
        => MaterializeAsync(
            projectStore,
            agentStore,
            workflowRunStore,
            quotaService,
            paymentComplianceService,
            organizationId,
            organizationTier,
            organizationPaymentOverdueSince,
            projectId,
            step,
            workflowRunId,
            workflowRunDepth,
            rootWorkflowRunId,
            inboundContext,
            null,
            null,
            cancellationToken);

    /// <summary>
    /// True when one root workflow tree has enough visit budget left for
    /// <paramref name="newVisitCount"/> additional materialized visits (at most 1000 per root tree).
    /// Pure; does not mutate.
    /// </summary>
    public static bool HasRootTreeVisitBudget(WorkflowRun root, int newVisitCount)
        => root.RootTreeVisitCount + newVisitCount <= WorkflowRevision.MaxRootTreeVisits;

    /// <summary>
    /// The charging twin of <see cref="HasRootTreeVisitBudget"/>: charges
    /// <paramref name="newVisitCount"/> once per visit against
    /// <paramref name="root"/>'s cumulative root-tree counter. Fails without charging
    /// anything if the budget isn't there.
    /// </summary>
    public static bool TryConsumeRootTreeVisitBudget(WorkflowRun root, int newVisitCount)
    {
        // Checked before any charge, so a failing call leaves the counter unchanged. With 998
        // used, asking for 2 succeeds (1000) and asking for 3 fails without charging.
        if (!HasRootTreeVisitBudget(root, newVisitCount))
        {
            return false;
        }

        // Charges one visit per ConsumeRootTreeVisit call, so the counter moves by newVisitCount
        // in total. A zero count succeeds and charges nothing.
        for (var index = 0; index < newVisitCount; index++)
        {
            root.ConsumeRootTreeVisit();
        }

        return true;
    }

    /// <summary>
    /// Full overload. Dispatch order is Human, then Workflow, then the agent path, so payment,
    /// quota, repository and agent checks run only for agent steps; nested steps get them only if
    /// the child's entry step is an agent step.
    /// </summary>
    public static async Task<Result<MaterializedStepVisit>> MaterializeAsync(
        IProjectRepositoryManagementStore projectStore,
        IAgentResourceManagementStore agentStore,
        IWorkflowRunStore workflowRunStore,
        IExecutionQuotaService quotaService,
        IPaymentComplianceService paymentComplianceService,
        Guid organizationId,
        OrganizationTier organizationTier,
        DateTimeOffset? organizationPaymentOverdueSince,
        Guid projectId,
        WorkflowStep step,
        Guid workflowRunId,
        int workflowRunDepth,
        Guid rootWorkflowRunId,
        WorkflowStepContext? inboundContext,
        string? rootInput,
        WorkflowContinuation? continuation,
        CancellationToken cancellationToken)
    {
        // Human steps skip the payment and quota checks entirely and never get a Task or
        // Execution.
        if (step.TargetKind == WorkflowStepTargetKind.Human)
        {
            return MaterializeHuman(organizationId, projectId, step, workflowRunId, inboundContext, rootInput);
        }

        if (step.TargetKind == WorkflowStepTargetKind.Workflow)
        {
            return await MaterializeNestedAsync(
                    projectStore,
                    agentStore,
                    workflowRunStore,
                    quotaService,
                    paymentComplianceService,
                    organizationId,
                    organizationTier,
                    organizationPaymentOverdueSince,
                    projectId,
                    step,
                    workflowRunId,
                    workflowRunDepth,
                    rootWorkflowRunId,
                    inboundContext,
                    rootInput,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Payment before quota/repository/agent validation so an unpaid org never gets
        // past the first actionable gate.
        var payment = paymentComplianceService.EnsureCurrent(
            organizationTier, organizationPaymentOverdueSince);
        // Fails before any await, so an unpaid org causes no quota or store round-trips.
        if (payment.IsFailure)
        {
            return Result.Failure<MaterializedStepVisit>(payment.Error);
        }

        var quotaResult = await quotaService
            .EnsureCapacityAsync(organizationId, organizationTier, cancellationToken)
            .ConfigureAwait(false);
        if (quotaResult.IsFailure)
        {
            return Result.Failure<MaterializedStepVisit>(quotaResult.Error);
        }

        IReadOnlyList<Repository> repositories;

        // A step with no repository ids skips the store call and gets an empty workspace.
        if (step.RepositoryIds.Count == 0)
        {
            repositories = Array.Empty<Repository>();
        }
        else
        {
            repositories = await projectStore
                .GetProjectRepositoriesAsync(projectId, step.RepositoryIds, cancellationToken)
                .ConfigureAwait(false);

            // A count mismatch means some id isn't linked to the project. Duplicate ids in
            // RepositoryIds also fail here if the store returns each repository once.
            if (repositories.Count != step.RepositoryIds.Count)
            {
                return Result.Failure<MaterializedStepVisit>(
                    DomainError.Validation("Every RepositoryId must currently be linked to the Project."));
            }
        }

        var requestedAgentError = await TaskAuthoringValidation
            .ValidateRequestedAgentsExistAsync(agentStore, step.RequestedAgentIds, cancellationToken)
            .ConfigureAwait(false);
        if (requestedAgentError is not null)
        {
            return Result.Failure<MaterializedStepVisit>(requestedAgentError);
        }

        // Checked only when a preferred agent resource is set, and always against the step's
        // requested agents.
        if (step.PreferredAgentResourceId is { } preferredAgentResourceId)
        {
            var preferredAgentError = await TaskAuthoringValidation.ValidatePreferredResourceAsync(
                    agentStore, organizationId, preferredAgentResourceId, step.RequestedAgentIds,
                    cancellationToken, null, true)
                .ConfigureAwait(false);
            if (preferredAgentError is not null)
            {
                return Result.Failure<MaterializedStepVisit>(preferredAgentError);
            }
        }

        WorkflowStepRun stepRun;

        try
        {
            // WorkflowStepRun.Create signals bad input with ArgumentException, which becomes a
            // validation failure. Other exception types propagate.
            stepRun = WorkflowStepRun.Create(workflowRunId, step.Id, inboundContext, rootInput);
        }
        catch (ArgumentException exception)
        {
            return Result.Failure<MaterializedStepVisit>(DomainError.Validation(exception.Message));
        }

        DevelopmentTask task;

        try
        {
            task = DevelopmentTask.Create(
                projectId,
                step.RequestedAgentIds,
                step.Title,
                step.Instructions,
                step.RepositoryIds,
                step.PreferredAgentResourceId,
                step.SourceTaskTemplateId,
                step.SourceTaskTemplateVersion,
                createdByWorkflowStepRunId: stepRun.Id,
                sourceTaskId: null);
        }
        catch (ArgumentException exception)
        {
            return Result.Failure<MaterializedStepVisit>(DomainError.Validation(exception.Message));
        }

        // The execution node comes from the continuation, and session and agent key come from it
        // too; with no continuation all three are null, so a fresh visit never resumes a session.
        var execution = Execution.Create(task.Id, null, null, continuation?.ExecutionNodeId);
        execution.ContinueFromSession(
            continuation?.ProviderSessionId,
            continuation?.AgentKey);
        // If ContinueFromSession left no session to resume, the continuation pin is released, so
        // an execution either resumes a real session or carries no pin at all.
        if (execution.ResumeFromSessionId is null)
        {
            // A continuation pin that didn't resolve to an actual session to resume is
            // explicitly cleared here.
            execution.ReleaseContinuationPin();
        }
        var workspace = Workspace.Create(execution.Id);
        // ToDictionary throws on duplicate ids, so the store is expected to return distinct
        // repositories.
        var repositoriesById = repositories.ToDictionary(x => x.Id);

        // This loops over task.RepositoryIds rather than step.RepositoryIds. Every id must be a
        // key of repositoriesById, which holds only if DevelopmentTask.Create keeps ids the count
        // check above accepted; otherwise the indexer throws.
        foreach (var repositoryId in task.RepositoryIds)
        {
            // The blank-branch check comes before RepositoryRevision.Branch, so a blank branch
            // gives this specific message.
            if (string.IsNullOrWhiteSpace(repositoriesById[repositoryId].DefaultBranch))
            {
                return Result.Failure<MaterializedStepVisit>(
                    DomainError.Validation("Every Task repository must have a default branch."));
            }

            var revisionResult = RepositoryRevision.Branch(
                repositoriesById[repositoryId].DefaultBranch);
            if (revisionResult.IsFailure)
            {
                return Result.Failure<MaterializedStepVisit>(revisionResult.Error);
            }

            var addRepositoryResult = workspace.AddRepository(repositoryId, revisionResult.Value);
            if (addRepositoryResult.IsFailure)
            {
                return Result.Failure<MaterializedStepVisit>(addRepositoryResult.Error);
            }
        }

        // The workspace is attached only after every repository was added, so a partly built
        // workspace is never assigned.
        var assignResult = execution.AssignWorkspace(workspace);
        if (assignResult.IsFailure)
        {
            return Result.Failure<MaterializedStepVisit>(assignResult.Error);
        }

        return Result.Success(new MaterializedStepVisit(stepRun, task, execution, null, [], []));
    }

    private static Result<MaterializedStepVisit> MaterializeHuman(
        Guid organizationId,
        Guid projectId,
        WorkflowStep step,
        Guid workflowRunId,
        WorkflowStepContext? inboundContext,
        string? rootInput)
    {
        try
        {
            var stepRun = WorkflowStepRun.Create(workflowRunId, step.Id, inboundContext, rootInput);
            // The null-forgiving dereferences assume a Human step always carries HumanKind, Prompt
            // and ResponseWindow. A missing one throws InvalidOperationException or
            // NullReferenceException, which the ArgumentException catch does not handle.
            var interaction = WorkflowInteraction.Create(
                stepRun.Id,
                organizationId,
                projectId,
                step.HumanKind!.Value,
                step.Prompt!,
                step.FieldsJson,
                stepRun.CreatedAt + step.ResponseWindow!.Value,
                step.DefaultResponseOnTimeout);

            return Result.Success(new MaterializedStepVisit(stepRun, null, null, interaction, [], []));
        }
        catch (ArgumentException exception)
        {
            return Result.Failure<MaterializedStepVisit>(DomainError.Validation(exception.Message));
        }
    }

    private static async Task<Result<MaterializedStepVisit>> MaterializeNestedAsync(
        IProjectRepositoryManagementStore projectStore,
        IAgentResourceManagementStore agentStore,
        IWorkflowRunStore workflowRunStore,
        IExecutionQuotaService quotaService,
        IPaymentComplianceService paymentComplianceService,
        Guid organizationId,
        OrganizationTier organizationTier,
        DateTimeOffset? organizationPaymentOverdueSince,
        Guid projectId,
        WorkflowStep step,
        Guid workflowRunId,
        int workflowRunDepth,
        Guid rootWorkflowRunId,
        WorkflowStepContext? inboundContext,
        string? rootInput,
        CancellationToken cancellationToken)
    {
        WorkflowStepRun stepRun;

        try
        {
            stepRun = WorkflowStepRun.Create(workflowRunId, step.Id, inboundContext, rootInput);
        }
        catch (ArgumentException exception)
        {
            return Result.Failure<MaterializedStepVisit>(DomainError.Validation(exception.Message));
        }

        // The revision id is dereferenced with the null-forgiving operator, so a Workflow-target
        // step without ChildWorkflowRevisionId throws instead of returning a Result failure.
        var revisionEntry = await workflowRunStore
            .GetRevisionEntryPointAsync(step.ChildWorkflowRevisionId!.Value, cancellationToken)
            .ConfigureAwait(false);
        if (revisionEntry is null)
        {
            return Result.Failure<MaterializedStepVisit>(
                DomainError.NotFound("WorkflowRevision", step.ChildWorkflowRevisionId.Value));
        }

        WorkflowRun childRun;

        try
        {
            childRun = WorkflowRun.Start(
                revisionEntry.WorkflowId,
                step.ChildWorkflowRevisionId.Value,
                rootWorkflowRunId,
                stepRun.Id,
                workflowRunDepth + 1);
        }
        catch (ArgumentException exception)
        {
            return Result.Failure<MaterializedStepVisit>(DomainError.Validation(exception.Message));
        }

        // Recursion into the child's entry step passes the same rootWorkflowRunId and depth + 1. A
        // child entry step that is itself nested goes one level deeper per step, e.g. root depth 1
        // gives children at 2, 3, 4. The depth limit is the one WorkflowRun.Start applies.
        var childResult = await MaterializeAsync(
                projectStore,
                agentStore,
                workflowRunStore,
                quotaService,
                paymentComplianceService,
                organizationId,
                organizationTier,
                organizationPaymentOverdueSince,
                projectId,
                revisionEntry.EntryStep,
                childRun.Id,
                workflowRunDepth + 1,
                rootWorkflowRunId,
                inboundContext,
                rootInput,
                continuation: null,
                cancellationToken)
            .ConfigureAwait(false);
        if (childResult.IsFailure)
        {
            return childResult;
        }

        var materialized = childResult.Value;
        // The flattened list puts this level's child run first, followed by its descendants, so
        // the outermost run comes first in ChildRuns.
        var allChildRuns = new List<WorkflowRun>(1 + materialized.ChildRuns.Count) { childRun };
        allChildRuns.AddRange(materialized.ChildRuns);
        // The child's own step run goes into ChildStepRuns, while this visit's stepRun stays the
        // top-level StepRun, so every step run in the tree appears exactly once.
        var allChildSteps = new List<WorkflowStepRun>(1 + materialized.ChildStepRuns.Count) { materialized.StepRun };
        allChildSteps.AddRange(materialized.ChildStepRuns);

        // Task, Execution and Interaction are those of the innermost step reached, so a nested
        // visit looks to callers like an agent or human visit with extra child rows.
        return Result.Success(new MaterializedStepVisit(
            stepRun,
            materialized.Task,
            materialized.Execution,
            materialized.Interaction,
            allChildRuns,
            allChildSteps));
    }

    /// <summary>
    /// One step visit's fully materialized result — for the dispatch service's chain-the-
    /// next-step decision, and for persisting the whole branch.
    /// <see cref="Interaction"/> is the human-step shape — <see cref="Task"/>/
    /// <see cref="Execution"/> is the agent-step shape; `Human` never has one. <see cref="IsHuman"/>
    /// is just <c>Interaction is not null</c>.
    /// </summary>
    public sealed record MaterializedStepVisit(
        WorkflowStepRun StepRun,
        DevelopmentTask? Task,
        Execution? Execution,
        WorkflowInteraction? Interaction,
        IReadOnlyList<WorkflowRun> ChildRuns,
        IReadOnlyList<WorkflowStepRun> ChildStepRuns)
    {
        /// <summary>True for a `Human`-target visit — <see cref="Interaction"/> is set, <see cref="Task"/>/<see cref="Execution"/> are not.</summary>
        public bool IsHuman => Interaction is not null;
    }

    public sealed record WorkflowContinuation(string? ProviderSessionId, Guid ExecutionNodeId, string? AgentKey);
}
