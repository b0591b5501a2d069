/*
 * Runs the workflow authoring use cases against the Workflow aggregate and commits their effects
 * through the unit of work. Each draft edit follows one path: LoadEditableDraftAsync fetches the
 * Workflow for update and rejects unknown or archived ones, the Draft method applies the change
 * and returns a Result, and any new entity the Draft hands back is registered with the workflow
 * store. SaveAuthoringChangesAsync then commits. Task step changes add a cross-aggregate identity
 * check against the agent and project stores between the aggregate call and the save. Failures
 * from lookups, the aggregate, validation and the save come back as typed DomainError results, and
 * the first failing stage ends the call before any later stage runs.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Application.Abstractions;
/// <summary>
/// Application service for workflow authoring. Every mutation loads the Workflow, applies the change
/// through the aggregate and saves authored changes, returning results or typed failures.
/// </summary>
public sealed class WorkflowAuthoringApplicationService : IWorkflowAuthoringApplicationService
{
    /// <summary>
    /// The constructor sets the four ports once and every method shares them: _workflowStore
    /// handles workflows, draft steps, edges and revisions; _projectStore handles projects and
    /// repository links; _agentStore handles agents and resources; _unitOfWork handles commits.
    /// </summary>
    private IWorkflowStore _workflowStore;
    private IProjectRepositoryManagementStore _projectStore;
    private IAgentResourceManagementStore _agentStore;
    private IUnitOfWork _unitOfWork;
    /// <summary>
    /// Wires the application service to its ports.
    /// </summary>
    public WorkflowAuthoringApplicationService(IWorkflowStore workflowStore, IProjectRepositoryManagementStore projectStore, IAgentResourceManagementStore agentStore, IUnitOfWork unitOfWork)
    {
        _workflowStore = workflowStore;
        _projectStore = projectStore;
        _agentStore = agentStore;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Creates the root Workflow for one Project. An unknown Project fails as not found; invalid
    /// name or description values fail validation.
    /// </summary>
    public async Task<Result<Workflow>> CreateAsync(Guid projectId, string name, string description, CancellationToken cancellationToken = default)
    {
        // The Project must exist before a Workflow can be created for it, so a missing one returns
        // NotFound without touching the workflow store.
        Project? project = await _projectStore.GetProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
        if (project is null)
            return Result.Failure<Workflow>(DomainError.NotFound("Project", projectId));

        Workflow workflow;
        // Workflow.Create reports bad name or description values with ArgumentException, which
        // becomes a Validation error carrying the exception message; no other exception type is
        // caught here.
        try
        {
            workflow = Workflow.Create(projectId, name, description);
        }
        catch (ArgumentException ex)
        {
            return Result.Failure<Workflow>(DomainError.Validation(ex.Message));
        }
        // Creation commits through the unit of work's SaveChangesAsync rather than the
        // SaveAuthoringChangesAsync helper the draft edits use, and returns the same in-memory
        // Workflow instance that was added.
        _workflowStore.Add(workflow);
        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(workflow);
    }

    /// <summary>
    /// Adds a Task Step embedding the given Requested Agent and Repository links, after checking
    /// the referenced agents, repositories and preferred resource.
    /// </summary>
    public async Task<Result<WorkflowDraftStep>> AddDraftTaskStepAsync(Guid workflowId, int expectedDraftVersion, bool isEntry, string title, string instructions, IReadOnlyList<Guid> requestedAgentIds, IReadOnlyList<Guid> repositoryIds, Guid? preferredAgentResourceId, CancellationToken cancellationToken = default)
    {
        // An unknown Workflow yields NotFound and an archived one yields Conflict here, before the
        // Draft is touched.
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure<WorkflowDraftStep>(workflowResult.Error!);

        // The Project id comes from the loaded Workflow rather than from the caller, so the step
        // is bound to the Workflow's own Project. The aggregate also receives the caller's
        // expected draft version, and any failure it reports is returned unchanged.
        Result<WorkflowDraftStep> added = workflowResult.Value!.Draft.AddTaskStep(expectedDraftVersion, isEntry, title, instructions, requestedAgentIds, repositoryIds, preferredAgentResourceId, workflowResult.Value.ProjectId);
        if (added.IsFailure)
            return added;
        // Identity checks run only after the aggregate accepted the step, and they use the ids the
        // created step actually holds rather than the raw arguments. A failure here returns before
        // the step is registered with the store or saved.
        DomainError? identityError = await ValidateCrossAggregateFactsAsync(workflowResult.Value.ProjectId, added.Value!.RequestedAgentIds, added.Value.RepositoryIds, added.Value.PreferredAgentResourceId, cancellationToken).ConfigureAwait(false);
        if (identityError is not null)
            return Result.Failure<WorkflowDraftStep>(identityError);

        // The new step is registered with the store only once both the aggregate and the identity
        // checks have succeeded.
        _workflowStore.Add(added.Value!);
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowDraftStep>(saveError);
        // The aggregate's own result is returned, so the caller receives the step as the Draft
        // created it.
        return added;
    }

    /// <summary>
    /// Adds a Workflow Step in the Draft. The snapshot closure is captured at publish time, not here,
    /// because the caller may add further steps in any order before publishing.
    /// </summary>
    public async Task<Result<WorkflowDraftStep>> AddDraftWorkflowStepAsync(Guid workflowId, int expectedDraftVersion, bool isEntry, string title, Guid childWorkflowRevisionId, CancellationToken cancellationToken = default)
    {
        // A Workflow Step gets no identity checks: the child revision id goes to the aggregate as
        // given, and its nested closure is resolved only later, in PublishAsync.
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure<WorkflowDraftStep>(workflowResult.Error!);

        Result<WorkflowDraftStep> added = workflowResult.Value!.Draft.AddWorkflowStep(expectedDraftVersion, isEntry, title, childWorkflowRevisionId);
        if (added.IsFailure)
            return added;
        _workflowStore.Add(added.Value!);
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowDraftStep>(saveError);
        return added;
    }

    /// <summary>
    /// Updates a Task Step's definition and its Requested Agent / Repository links. An omitted entry
    /// flag or repository list keeps the step's current one.
    /// </summary>
    public async Task<Result<WorkflowDraftStep>> UpdateDraftTaskStepAsync(Guid workflowId, int expectedDraftVersion, Guid stepId, bool? isEntry, string? title, string? instructions, IReadOnlyList<Guid>? requestedAgentIds, IReadOnlyList<Guid>? repositoryIds, Guid? preferredAgentResourceId, CancellationToken cancellationToken = default)
    {
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure<WorkflowDraftStep>(workflowResult.Error!);

        // The step is looked up first because the entry flag and repository list fallbacks below
        // need its current values; an id absent from the loaded Draft fails as NotFound.
        WorkflowDraftStep? existing = workflowResult.Value!.Draft.Steps.SingleOrDefault(step => step.Id == stepId);
        if (existing is null)
            return Result.Failure<WorkflowDraftStep>(DomainError.NotFound("WorkflowDraftStep", stepId));

        // Only isEntry and repositoryIds fall back to the current step. For example, isEntry null
        // on a step whose IsEntry is true resolves to true, and repositoryIds null reuses the
        // step's current RepositoryIds. Title, instructions, requested agents and the preferred
        // resource reach the aggregate exactly as received, nulls included.
        bool resolvedIsEntry = isEntry ?? existing.IsEntry;
        IReadOnlyCollection<Guid> resolvedRepositoryIds = repositoryIds ?? existing.RepositoryIds;

        Result<WorkflowDraftStep> updated = workflowResult.Value.Draft.UpdateTaskStep(expectedDraftVersion, stepId, resolvedIsEntry, title, instructions, requestedAgentIds, resolvedRepositoryIds, preferredAgentResourceId, workflowResult.Value.ProjectId);
        if (updated.IsFailure)
            return updated;

        // Validation runs against the updated step's merged ids, so kept agents and repositories
        // are checked again along with new ones.
        DomainError? identityError = await ValidateCrossAggregateFactsAsync(workflowResult.Value.ProjectId, updated.Value!.RequestedAgentIds, updated.Value.RepositoryIds, updated.Value.PreferredAgentResourceId, cancellationToken).ConfigureAwait(false);
        if (identityError is not null)
            return Result.Failure<WorkflowDraftStep>(identityError);

        // Every repository link on the updated step, kept or new, is passed to the store's Add
        // before the save; this method removes nothing from the store.
        foreach (WorkflowDraftStepRepository link in updated.Value.RepositoryLinks)
            _workflowStore.Add(link);

        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowDraftStep>(saveError);
        return updated;
    }

    /// <summary>
    /// Removes a step from the Draft and saves the change.
    /// </summary>
    public async Task<Result> RemoveDraftStepAsync(Guid workflowId, int expectedDraftVersion, Guid stepId, CancellationToken cancellationToken = default)
    {
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure(workflowResult.Error!);

        // RemoveStep returns a plain Result with no entity, so unlike RemoveDraftEdgeAsync no
        // store Remove call follows and the method goes straight to the save.
        Result removed = workflowResult.Value!.Draft.RemoveStep(expectedDraftVersion, stepId);
        if (removed.IsFailure)
            return removed;
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure(saveError);
        return Result.Success();
    }

    /// <summary>
    /// Publishes the Draft as an immutable revision. Resolves the nested closure of every Workflow
    /// Step's child revision before the aggregate captures the snapshot, and numbers the new revision
    /// after the Workflow's existing revisions.
    /// </summary>
    public async Task<Result<WorkflowRevision>> PublishAsync(Guid workflowId, int expectedDraftVersion, CancellationToken cancellationToken = default)
    {
        // Only a missing Workflow is rejected at this point; unlike the draft edits, there is no
        // archived check before PublishDraft, whose result decides.
        Workflow? workflow = await _workflowStore.GetWorkflowForUpdateAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflow is null)
            return Result.Failure<WorkflowRevision>(DomainError.NotFound("Workflow", workflowId));

        // Collects the child revision id of each Workflow-kind step. Each such step is expected to
        // carry one, because the ! and .Value read it without a null check. The query is deferred,
        // so it is only enumerated when the store consumes it.
        IEnumerable<Guid> directChildRevisionIds = workflow.Draft.Steps
            .Where(step => step.TargetKind == WorkflowStepTargetKind.Workflow)
            .Select(step => step.ChildWorkflowRevisionId!.Value);
        // The store resolves the nested closure from these direct children, keyed by revision id,
        // before the aggregate captures its snapshot, so the published revision embeds the
        // children as they are now.
        IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot> nestedClosure = await _workflowStore.ResolveNestedClosureAsync(directChildRevisionIds, cancellationToken).ConfigureAwait(false);

        // The new revision number is the stored revision count plus one: with 3 existing revisions
        // the new one is numbered 4, and a first publish gets 1.
        int existingRevisionCount = await _workflowStore.GetRevisionCountAsync(workflowId, cancellationToken).ConfigureAwait(false);
        Result<WorkflowRevision> published = workflow.PublishDraft(expectedDraftVersion, nestedClosure, existingRevisionCount + 1);
        if (published.IsFailure)
            return published;

        // Only the newly published revision is registered with the store; the Draft itself is
        // saved as changed by the aggregate.
        _workflowStore.Add(published.Value!);
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowRevision>(saveError);
        return published;
    }

    /// <summary>
    /// Adds a Human Step to the Draft.
    /// </summary>
    public async Task<Result<WorkflowDraftStep>> AddDraftHumanStepAsync(Guid workflowId, int expectedDraftVersion, bool isEntry, string title, HumanStepKind kind, string prompt, TimeSpan responseWindow, string? defaultResponseOnTimeout, CancellationToken cancellationToken = default)
    {
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure<WorkflowDraftStep>(workflowResult.Error!);

        // A new Human Step starts with no fields JSON, and the default timeout response is passed
        // through as given, null included.
        Result<WorkflowDraftStep> added = workflowResult.Value!.Draft.AddHumanStep(expectedDraftVersion, isEntry, title, kind, prompt, responseWindow, fieldsJson: null, defaultResponseOnTimeout);
        if (added.IsFailure)
            return added;

        _workflowStore.Add(added.Value!);
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowDraftStep>(saveError);
        return added;
    }

    /// <summary>
    /// Updates a Human Step's definition. Omitted entry flag, title, kind, prompt and response window
    /// keep the step's current values; the step's fields JSON is kept as is.
    /// </summary>
    public async Task<Result<WorkflowDraftStep>> UpdateDraftHumanStepAsync(Guid workflowId, int expectedDraftVersion, Guid stepId, bool? isEntry, string? title, HumanStepKind? kind, string? prompt, TimeSpan? responseWindow, string? defaultResponseOnTimeout, CancellationToken cancellationToken = default)
    {
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure<WorkflowDraftStep>(workflowResult.Error!);

        WorkflowDraftStep? existing = workflowResult.Value!.Draft.Steps.SingleOrDefault(step => step.Id == stepId);
        if (existing is null)
            return Result.Failure<WorkflowDraftStep>(DomainError.NotFound("WorkflowDraftStep", stepId));
        // Besides a missing step, two cases fail as Conflict: a step that is not a Human step, and
        // a Human step lacking a kind, a prompt or a response window. That last check is what lets
        // the fallbacks below read HumanKind.Value and ResponseWindow.Value safely.
        if (existing.TargetKind != WorkflowStepTargetKind.Human)
            return Result.Failure<WorkflowDraftStep>(DomainError.Conflict("That step is not a Human step."));
        if (existing.HumanKind is null || existing.Prompt is null || existing.ResponseWindow is null)
            return Result.Failure<WorkflowDraftStep>(DomainError.Conflict("That Human step is missing a kind, a prompt or a response window."));

        // Each omitted value falls back to the step's current one; for example, a null title keeps
        // existing.Title. FieldsJson is always copied from the step. defaultResponseOnTimeout has
        // no fallback, so a null argument is passed on as null.
        Result<WorkflowDraftStep> updated = workflowResult.Value.Draft.UpdateHumanStep(
            expectedDraftVersion,
            stepId,
            isEntry: isEntry ?? existing.IsEntry,
            title: title ?? existing.Title,
            humanKind: kind ?? existing.HumanKind.Value,
            prompt: prompt ?? existing.Prompt,
            responseWindow: responseWindow ?? existing.ResponseWindow.Value,
            fieldsJson: existing.FieldsJson,
            defaultResponseOnTimeout: defaultResponseOnTimeout);
        if (updated.IsFailure)
            return updated;

        // Unlike the add methods, no entity is passed to the store before this save.
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowDraftStep>(saveError);
        return updated;
    }

    /// <summary>
    /// Adds an Edge between two existing steps in the Draft.
    /// </summary>
    public async Task<Result<WorkflowDraftEdge>> AddDraftEdgeAsync(Guid workflowId, int expectedDraftVersion, Guid sourceStepId, WorkflowOutcome outcome, Guid targetStepId, int? maxTraversals, bool isContinuation = false, CancellationToken cancellationToken = default)
    {
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure<WorkflowDraftEdge>(workflowResult.Error!);

        // The source, outcome, target, traversal cap and continuation flag all go to the
        // aggregate, and only an edge it accepts is registered with the store.
        Result<WorkflowDraftEdge> added = workflowResult.Value!.Draft.AddEdge(expectedDraftVersion, sourceStepId, outcome, targetStepId, maxTraversals, isContinuation);
        if (added.IsFailure)
            return added;
        _workflowStore.Add(added.Value!);
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowDraftEdge>(saveError);
        return added;
    }

    /// <summary>
    /// Replaces an Edge's target.
    /// </summary>
    public async Task<Result<WorkflowDraftEdge>> ReplaceDraftEdgeAsync(Guid workflowId, int expectedDraftVersion, Guid edgeId, Guid targetStepId, int? maxTraversals, bool isContinuation = false, CancellationToken cancellationToken = default)
    {
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure<WorkflowDraftEdge>(workflowResult.Error!);

        // Replacing changes only the target, traversal cap and continuation flag of an existing
        // edge; source and outcome are not parameters. No store call is made before the save.
        Result<WorkflowDraftEdge> replaced = workflowResult.Value!.Draft.ReplaceEdge(expectedDraftVersion, edgeId, targetStepId, maxTraversals, isContinuation);
        if (replaced.IsFailure)
            return replaced;
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<WorkflowDraftEdge>(saveError);
        return replaced;
    }

    /// <summary>
    /// Removes an Edge.
    /// </summary>
    public async Task<Result> RemoveDraftEdgeAsync(Guid workflowId, int expectedDraftVersion, Guid edgeId, CancellationToken cancellationToken = default)
    {
        Result<Workflow> workflowResult = await LoadEditableDraftAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflowResult.IsFailure)
            return Result.Failure(workflowResult.Error!);

        // RemoveEdge returns the removed edge so that it can be handed to the store's Remove. A
        // failure is converted from Result<WorkflowDraftEdge> to a plain Result carrying the same
        // error.
        Result<WorkflowDraftEdge> removed = workflowResult.Value!.Draft.RemoveEdge(expectedDraftVersion, edgeId);
        if (removed.IsFailure)
            return Result.Failure(removed.Error!);
        _workflowStore.Remove(removed.Value!);
        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure(saveError);
        return Result.Success();
    }

    /// <summary>
    /// Archives a Workflow.
    /// </summary>
    public async Task<Result<Workflow>> ArchiveAsync(Guid workflowId, CancellationToken cancellationToken = default)
    {
        Workflow? workflow = await _workflowStore.GetWorkflowForUpdateAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflow is null)
            return Result.Failure<Workflow>(DomainError.NotFound("Workflow", workflowId));

        // Archive runs on the aggregate first, so its own failure returns before the nesting
        // query. If the nesting check below fails, the method returns Conflict without saving.
        Result archived = workflow.Archive();
        if (archived.IsFailure)
            return Result.Failure<Workflow>(archived.Error!);

        // A Workflow still nested by another Workflow's current published revision cannot be archived.
        if (await _workflowStore.IsNestedByAnActiveParentAsync(workflowId, cancellationToken).ConfigureAwait(false))
            return Result.Failure<Workflow>(DomainError.Conflict("This workflow is nested by another workflow's current published revision."));

        DomainError? saveError = await SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        if (saveError is not null)
            return Result.Failure<Workflow>(saveError);
        return Result.Success(workflow);
    }

    /// <summary>
    /// Loads a Workflow for editing, rejecting an unknown Workflow and an archived one, whose Draft
    /// is no longer editable.
    /// </summary>
    private async Task<Result<Workflow>> LoadEditableDraftAsync(Guid workflowId, CancellationToken cancellationToken)
    {
        // Used by every draft edit. The order matters: an unknown Workflow is reported as NotFound
        // before any archived Conflict.
        Workflow? workflow = await _workflowStore.GetWorkflowForUpdateAsync(workflowId, cancellationToken).ConfigureAwait(false);
        if (workflow is null)
            return Result.Failure<Workflow>(DomainError.NotFound("Workflow", workflowId));
        if (workflow.IsArchived)
            return Result.Failure<Workflow>(DomainError.Conflict("An archived workflow's draft cannot be edited."));
        return Result.Success(workflow);
    }

    /// <summary>
    /// Saves every authored change and returns the save's error, or null when it succeeded.
    /// </summary>
    private async Task<DomainError?> SaveAuthoringChangesAsync(CancellationToken cancellationToken)
    {
        // The int payload of the save result is discarded, because callers only need the error; a
        // null return means the save succeeded.
        Result<int> save = await _unitOfWork.SaveAuthoringChangesAsync(cancellationToken).ConfigureAwait(false);
        return save.IsFailure ? save.Error : null;
    }

    /// <summary>
    /// Validates the persisted cross-aggregate identities an authoring step references: every
    /// Requested Agent must exist, every linked Repository must belong to the Workflow's Project,
    /// and a Preferred Agent resource must be valid for the Project's organization and the step's
    /// Requested Agents.
    /// </summary>
    private async Task<DomainError?> ValidateCrossAggregateFactsAsync(Guid projectId, IReadOnlyCollection<Guid> requestedAgentIds, IReadOnlyCollection<Guid> repositoryIds, Guid? preferredAgentResourceId, CancellationToken cancellationToken)
    {
        // Checks run in a fixed order: agents, then repositories, then the preferred resource. The
        // first error found is returned and the later checks are skipped.
        DomainError? agentError = await TaskAuthoringValidation.ValidateRequestedAgentsExistAsync(_agentStore, requestedAgentIds, cancellationToken).ConfigureAwait(false);
        if (agentError is not null)
            return agentError;

        DomainError? repositoryError = await TaskAuthoringValidation.ValidateRepositoriesLinkedAsync(_projectStore, projectId, repositoryIds, cancellationToken).ConfigureAwait(false);
        if (repositoryError is not null)
            return repositoryError;

        // Without a preferred resource, validation ends here with no error and the Project is
        // never loaded.
        if (preferredAgentResourceId is not { } preferred)
            return null;
        // The Project is read only to get its OrganizationId, and a missing Project yields
        // NotFound.
        Project? project = await _projectStore.GetProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
        if (project is null)
            return DomainError.NotFound("Project", projectId);
        // The preferred resource is checked against that organization and the same requested agent
        // ids, and that call's error, or null, is returned directly.
        return await TaskAuthoringValidation.ValidatePreferredResourceAsync(_agentStore, project.OrganizationId, preferred, requestedAgentIds, cancellationToken).ConfigureAwait(false);
    }
}
