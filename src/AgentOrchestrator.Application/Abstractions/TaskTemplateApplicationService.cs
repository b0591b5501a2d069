/*
 * Authors, archives and applies task templates. Every path loads what it needs and lets the
 * aggregate enforce its own rules. It then runs the shared cross-aggregate checks in
 * ValidateCrossAggregateFactsAsync and only then stages and saves. Both apply methods go through
 * PrepareForApplyAsync, which runs the same checks again on the stored template, so a template
 * whose agents or repository links no longer hold cannot be applied. Create and the apply methods
 * save with SaveChangesAsync. Update and Archive use SaveTemplateAuthoringChangesAsync and turn
 * its failed Result into their own.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Orchestrates the TaskTemplate group: authoring plus "instantiate this template into a Task or
/// a Workflow Draft step". Every apply reads the template's CURRENT authored contents and copies
/// them into the new Task/step, which never changes when the template is later edited. Every
/// requested Agent must exist, every repository must be linked to the owning Project and the
/// preferred resource must belong to a requested Agent before a template is saved or applied.
/// </summary>
public sealed class TaskTemplateApplicationService(
    ITaskTemplateStore templateStore,
    IProjectRepositoryManagementStore projectStore,
    IAgentResourceManagementStore agentStore,
    ITaskManagementStore taskStore,
    IWorkflowStore workflowStore,
    IUnitOfWork unitOfWork) : ITaskTemplateApplicationService
{
    /// <inheritdoc />
    public async Task<Result<TaskTemplate>> CreateAsync(
        Guid projectId,
        string title,
        string instructions,
        IReadOnlyList<Guid> requestedAgentIds,
        IReadOnlyList<Guid> repositoryIds,
        Guid? preferredAgentResourceId,
        CancellationToken cancellationToken = default)
    {
        // The project is loaded first because its OrganizationId scopes the preferred-resource
        // lookup; a missing project returns NotFound before any template is built.
        var project = await projectStore.GetProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
        if (project is null)
        {
            return Result.Failure<TaskTemplate>(DomainError.NotFound("Project", projectId));
        }

        TaskTemplate template;
        try
        {
            // TaskTemplate.Create reports bad input by throwing ArgumentException, which is turned
            // into a Validation error carrying the exception's message rather than escaping to the
            // caller.
            template = TaskTemplate.Create(
                projectId,
                title,
                instructions,
                requestedAgentIds,
                repositoryIds,
                preferredAgentResourceId);
        }
        catch (ArgumentException exception)
        {
            return Result.Failure<TaskTemplate>(DomainError.Validation(exception.Message));
        }

        // The checks read the values the factory stored on the template, not the raw arguments, so
        // they see exactly what would be persisted.
        var crossAggregateError = await ValidateCrossAggregateFactsAsync(
            project.OrganizationId,
            template.ProjectId,
            template.RequestedAgentIds,
            template.RepositoryIds,
            template.PreferredAgentResourceId,
            cancellationToken).ConfigureAwait(false);
        if (crossAggregateError is not null)
        {
            return Result.Failure<TaskTemplate>(crossAggregateError);
        }

        // Nothing is staged until every check has passed, so a failed Create leaves the store
        // untouched.
        templateStore.Add(template);
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(template);
    }

    /// <inheritdoc />
    public async Task<Result> UpdateAsync(
        Guid templateId,
        int expectedVersion,
        string title,
        string instructions,
        IReadOnlyList<Guid> requestedAgentIds,
        IReadOnlyList<Guid>? repositoryIds,
        Guid? preferredAgentResourceId,
        CancellationToken cancellationToken = default)
    {
        // Tracked load: the version bump and concurrency token below must reach the database.
        var template = await templateStore.GetTemplateForUpdateAsync(templateId, cancellationToken)
            .ConfigureAwait(false);
        if (template is null)
        {
            return Result.Failure(DomainError.NotFound("TaskTemplate", templateId));
        }

        // repositoryIds == null means "keep the current association set untouched"; a supplied
        // list replaces it.
        var effectiveRepositoryIds = repositoryIds ?? template.RepositoryIds;
        // Update checks expectedVersion inside the aggregate, and its failure Result, such as a
        // version conflict, is returned unchanged.
        var updateResult = template.Update(
            expectedVersion,
            title,
            instructions,
            requestedAgentIds,
            effectiveRepositoryIds,
            preferredAgentResourceId);
        if (updateResult.IsFailure)
        {
            return updateResult;
        }

        // Cross-aggregate facts are validated only after the aggregate accepted the update, so a
        // version conflict wins over these independent checks.
        var project = await projectStore.GetProjectAsync(template.ProjectId, cancellationToken)
            .ConfigureAwait(false);
        if (project is null)
        {
            // Only reached after the aggregate accepted the change; the project is loaded here to
            // get the OrganizationId for the preferred-resource check.
            return Result.Failure(DomainError.NotFound("Project", template.ProjectId));
        }

        var crossAggregateError = await ValidateCrossAggregateFactsAsync(
            project.OrganizationId,
            template.ProjectId,
            template.RequestedAgentIds,
            template.RepositoryIds,
            template.PreferredAgentResourceId,
            cancellationToken).ConfigureAwait(false);
        if (crossAggregateError is not null)
        {
            return Result.Failure(crossAggregateError);
        }

        // Each entry in RepositoryLinks is passed to the store before saving, so the links on the
        // updated template are staged together with it; this only happens once all checks pass.
        foreach (var repositoryLink in template.RepositoryLinks)
        {
            templateStore.Add(repositoryLink);
        }

        var saveResult = await unitOfWork.SaveTemplateAuthoringChangesAsync(cancellationToken)
            .ConfigureAwait(false);
        // The non-generic Result is rebuilt from saveResult's error so the caller sees the save
        // failure itself.
        return saveResult.IsFailure ? Result.Failure(saveResult.Error) : Result.Success();
    }

    /// <inheritdoc />
    public async Task<Result> ArchiveAsync(
        Guid templateId,
        int expectedVersion,
        CancellationToken cancellationToken = default)
    {
        var template = await templateStore.GetTemplateForUpdateAsync(templateId, cancellationToken)
            .ConfigureAwait(false);
        if (template is null)
        {
            return Result.Failure(DomainError.NotFound("TaskTemplate", templateId));
        }

        // Archive runs no cross-aggregate checks, so a template whose agents or links no longer
        // exist can still be archived; only the expected version is enforced.
        var archiveResult = template.Archive(expectedVersion);
        if (archiveResult.IsFailure)
        {
            return archiveResult;
        }

        var saveResult = await unitOfWork.SaveTemplateAuthoringChangesAsync(cancellationToken)
            .ConfigureAwait(false);
        return saveResult.IsFailure ? Result.Failure(saveResult.Error) : Result.Success();
    }

    /// <inheritdoc />
    public async Task<Result<DevelopmentTask>> ApplyToNewTaskAsync(
        Guid templateId,
        Guid? createdByUserId,
        CancellationToken cancellationToken = default)
    {
        // Shares its missing, archived and cross-aggregate checks with ApplyToDraftTaskStepAsync
        // through PrepareForApplyAsync.
        var templateResult = await PrepareForApplyAsync(templateId, cancellationToken).ConfigureAwait(false);
        if (templateResult.IsFailure)
        {
            return Result.Failure<DevelopmentTask>(templateResult.Error);
        }

        var template = templateResult.Value;
        DevelopmentTask task;
        // Passing template.Id and template.Version records which template revision the task came
        // from, while the copied fields stay fixed. ArgumentException from the factory is mapped
        // to Validation the same way as in CreateAsync.
        try
        {
            // CURRENT-state read: the fields below are copied from the template's present
            // contents, not bound to it, so the new Task never changes when the template is
            // later edited.
            task = DevelopmentTask.Create(
                template.ProjectId,
                template.RequestedAgentIds,
                template.Title,
                template.Instructions,
                template.RepositoryIds,
                template.PreferredAgentResourceId,
                templateId: template.Id,
                templateVersion: template.Version,
                createdByUserId: createdByUserId);
        }
        catch (ArgumentException exception)
        {
            return Result.Failure<DevelopmentTask>(DomainError.Validation(exception.Message));
        }

        // The template itself is not modified or staged by an apply; only the new task is added.
        taskStore.Add(task);
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(task);
    }

    /// <inheritdoc />
    public async Task<Result<WorkflowDraftStep>> ApplyToDraftTaskStepAsync(
        Guid templateId,
        Guid workflowId,
        int expectedDraftVersion,
        bool isEntry,
        CancellationToken cancellationToken = default)
    {
        var templateResult = await PrepareForApplyAsync(templateId, cancellationToken).ConfigureAwait(false);
        if (templateResult.IsFailure)
        {
            return Result.Failure<WorkflowDraftStep>(templateResult.Error);
        }

        var template = templateResult.Value;
        var workflow = await workflowStore.GetWorkflowForUpdateAsync(workflowId, cancellationToken)
            .ConfigureAwait(false);
        // A missing workflow is reported only after the template has passed all its checks, so
        // template errors take precedence.
        if (workflow is null)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.NotFound("Workflow", workflowId));
        }

        // For example, a template in project A applied to a workflow in project B fails here, even
        // though both exist and the template is valid.
        if (workflow.ProjectId != template.ProjectId)
        {
            return Result.Failure<WorkflowDraftStep>(
                DomainError.Validation("The template and the Workflow must belong to the same Project."));
        }

        // This Conflict is checked before AddTaskStep, so an archived workflow is rejected
        // whatever expectedDraftVersion the caller sent.
        if (workflow.IsArchived)
        {
            return Result.Failure<WorkflowDraftStep>(
                DomainError.Conflict("An archived workflow cannot accept a new draft step."));
        }

        // CURRENT-state read again: the new draft step's TaskStep fields are copied from the
        // template's present contents (and carry the template's id/version as snapshot-only
        // traceability metadata), so editing the template later never changes this step.
        var added = workflow.Draft.AddTaskStep(
            expectedDraftVersion,
            isEntry,
            template.Title,
            template.Instructions,
            template.RequestedAgentIds,
            template.RepositoryIds,
            template.PreferredAgentResourceId,
            projectId: template.ProjectId,
            sourceTaskTemplateId: template.Id,
            sourceTaskTemplateVersion: template.Version);
        // Draft-level failures such as a stale expectedDraftVersion come back as AddTaskStep's own
        // Result and are returned as-is.
        if (added.IsFailure)
        {
            return added;
        }

        // The new step is added to the workflow store explicitly before saving, and the same
        // Result instance carrying it is returned.
        workflowStore.Add(added.Value);
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return added;
    }

    /// <summary>
    /// Returns the template only if it exists, is not archived, its project exists and all
    /// cross-aggregate checks pass; the checks run in that order and the first failure is returned.
    /// </summary>
    private async Task<Result<TaskTemplate>> PrepareForApplyAsync(
        Guid templateId,
        CancellationToken cancellationToken)
    {
        // Uses GetTemplateAsync rather than the for-update load used by Update and Archive, since
        // applying never changes the template.
        var template = await templateStore.GetTemplateAsync(templateId, cancellationToken)
            .ConfigureAwait(false);
        if (template is null)
        {
            return Result.Failure<TaskTemplate>(DomainError.NotFound("TaskTemplate", templateId));
        }

        // Archived templates give Conflict, not Validation, so callers can tell "gone from use"
        // apart from bad contents.
        if (template.IsArchived)
        {
            return Result.Failure<TaskTemplate>(
                DomainError.Conflict("An archived task template cannot be applied."));
        }

        var project = await projectStore.GetProjectAsync(template.ProjectId, cancellationToken)
            .ConfigureAwait(false);
        if (project is null)
        {
            return Result.Failure<TaskTemplate>(DomainError.NotFound("Project", template.ProjectId));
        }

        var crossAggregateError = await ValidateCrossAggregateFactsAsync(
            project.OrganizationId,
            template.ProjectId,
            template.RequestedAgentIds,
            template.RepositoryIds,
            template.PreferredAgentResourceId,
            cancellationToken).ConfigureAwait(false);
        if (crossAggregateError is not null)
        {
            return Result.Failure<TaskTemplate>(crossAggregateError);
        }

        return Result.Success(template);
    }

    /// <summary>
    /// Runs the three checks in order (agents exist, repositories linked, preferred resource) and
    /// stops at the first error. For example, with one unknown agent and one unlinked repository,
    /// only the agent error is reported and the repository query never runs.
    /// </summary>
    private async Task<DomainError?> ValidateCrossAggregateFactsAsync(
        Guid organizationId,
        Guid projectId,
        IReadOnlyCollection<Guid> requestedAgentIds,
        IReadOnlyCollection<Guid> repositoryIds,
        Guid? preferredAgentResourceId,
        CancellationToken cancellationToken)
    {
        var agentError = await TaskAuthoringValidation
            .ValidateRequestedAgentsExistAsync(agentStore, requestedAgentIds, cancellationToken)
            .ConfigureAwait(false);
        if (agentError is not null)
        {
            return agentError;
        }

        var repositoryError = await TaskAuthoringValidation
            .ValidateRepositoriesLinkedAsync(projectStore, projectId, repositoryIds, cancellationToken)
            .ConfigureAwait(false);
        if (repositoryError is not null)
        {
            return repositoryError;
        }

        // With no preferred resource the check is skipped and null means success. The lookup omits
        // visibleToUserId, so it runs with no acting user and includeOwnerRestricted left at true.
        return preferredAgentResourceId is { } resourceId
            ? await TaskAuthoringValidation.ValidatePreferredResourceAsync(
                    agentStore,
                    organizationId,
                    resourceId,
                    requestedAgentIds,
                    cancellationToken)
                .ConfigureAwait(false)
            : null;
    }
}
