/*
 * Starts a run of a workflow's current published revision from its entry step. It loads the
 * workflow, its project and organization, checks payment compliance, then has
 * WorkflowStepVisitMaterializer build the entry step run along with child runs, child step runs,
 * and either an interaction or a task with an execution. It then checks the root tree's visit
 * budget and re-reads the workflow to detect concurrent changes. Only after that does it add
 * everything to the stores and commit once through the unit of work. Every failure returns a
 * failed Result before any Add call here.
 */
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

public sealed class WorkflowRunApplicationService(
    IWorkflowStore workflowStore,
    IProjectRepositoryManagementStore projectStore,
    IAgentResourceManagementStore agentStore,
    IWorkflowRunStore workflowRunStore,
    ITaskManagementStore taskStore,
    IExecutionRepository executionRepository,
    IExecutionQuotaService quotaService,
    IPaymentComplianceService paymentComplianceService,
    IInteractionAlertService interactionAlerts,
    IUnitOfWork unitOfWork) : IWorkflowRunApplicationService
{
    public Task<Result<WorkflowRun>> StartRunAsync(
        Guid workflowId,
        CancellationToken cancellationToken = default)
        => StartRunAsync(workflowId, null, cancellationToken);

    /// <summary>
    /// rootInput is passed through to the materializer unchanged; the shorter overload calls this
    /// one with null.
    /// </summary>
    public async Task<Result<WorkflowRun>> StartRunAsync(
        Guid workflowId,
        string? rootInput,
        CancellationToken cancellationToken = default)
    {
        var workflow = await workflowStore.GetWorkflowAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflow is null)
            return Result.Failure<WorkflowRun>(DomainError.NotFound("Workflow", workflowId));
        if (workflow.IsArchived)
            return Result.Failure<WorkflowRun>(DomainError.Conflict("An archived workflow cannot start a new run."));
        // Besides rejecting a null id, this pattern binds revisionId, which is later compared
        // against a fresh read to detect republishing.
        if (workflow.CurrentPublishedRevisionId is not Guid revisionId)
            return Result.Failure<WorkflowRun>(DomainError.Conflict("The workflow has no published revision to run."));

        // Single throws rather than returning a failure if the published id matches no revision,
        // or more than one.
        var revision = workflow.Revisions.Single(x => x.Id == revisionId);
        // A revision must have exactly one entry step; zero or several make Single throw.
        var entryStep = revision.Steps.Single(x => x.IsEntry);
        var project = await projectStore.GetProjectAsync(workflow.ProjectId, cancellationToken).ConfigureAwait(false);
        if (project is null)
            return Result.Failure<WorkflowRun>(DomainError.NotFound("Project", workflow.ProjectId));
        var organization = await projectStore.GetOrganizationAsync(project.OrganizationId, cancellationToken).ConfigureAwait(false);
        if (organization is null)
            return Result.Failure<WorkflowRun>(DomainError.NotFound("Organization", project.OrganizationId));
        // Compliance is judged from the organization's tier and overdue-payment date, and its
        // error is returned as is.
        var compliance = paymentComplianceService.EnsureCurrent(organization.Tier, organization.PaymentOverdueSince);
        if (compliance.IsFailure)
            return Result.Failure<WorkflowRun>(compliance.Error);

        // The run's own id serves as the root tree id, and a root run has depth 1.
        var run = WorkflowRun.Start(workflow.Id, revision.Id);
        var materialized = await WorkflowStepVisitMaterializer.MaterializeAsync(
            projectStore,
            agentStore,
            workflowRunStore,
            quotaService,
            paymentComplianceService,
            organization.Id,
            organization.Tier,
            organization.PaymentOverdueSince,
            workflow.ProjectId,
            entryStep,
            run.Id,
            1,
            rootWorkflowRunId: run.Id,
            inboundContext: null,
            rootInput: rootInput,
            continuation: null,
            cancellationToken).ConfigureAwait(false);
        if (materialized.IsFailure)
            return Result.Failure<WorkflowRun>(materialized.Error);
        // Checked after materializing because the budget depends on how many child step runs the
        // entry step produced.
        if (!WorkflowStepVisitMaterializer.TryConsumeRootTreeVisitBudget(run, materialized.Value.ChildStepRuns.Count))
            return Result.Failure<WorkflowRun>(
                DomainError.Conflict("The root execution tree's visit budget is exhausted."));

        // Awaits above may overlap archiving or republishing; without this re-read, the run could
        // be saved against a stale revision.
        var current = await workflowStore.GetWorkflowAsync(workflow.Id, cancellationToken).ConfigureAwait(false);
        if (current is null || current.IsArchived || current.CurrentPublishedRevisionId != revisionId)
            return Result.Failure<WorkflowRun>(
                DomainError.Conflict("The workflow changed while starting this run; retry."));

        workflowRunStore.Add(run);
        workflowRunStore.Add(materialized.Value.StepRun);
        foreach (var childRun in materialized.Value.ChildRuns)
            workflowRunStore.Add(childRun);
        foreach (var childStepRun in materialized.Value.ChildStepRuns)
            workflowRunStore.Add(childStepRun);
        // The result carries either an interaction or a task plus an execution, and only one
        // branch is persisted.
        if (materialized.Value.Interaction is not null)
        {
            workflowRunStore.Add(materialized.Value.Interaction);
        }
        else
        {
            taskStore.Add(materialized.Value.Task);
            await executionRepository.AddAsync(materialized.Value.Execution, cancellationToken).ConfigureAwait(false);
        }
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Raised after the commit, so a failed save never produces an alert for an unsaved
        // interaction.
        if (materialized.Value.Interaction is not null)
            await interactionAlerts.RaiseAsync(materialized.Value.Interaction, cancellationToken).ConfigureAwait(false);
        return Result.Success(run);
    }
}
