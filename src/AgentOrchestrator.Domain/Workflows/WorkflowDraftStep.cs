/*
 * Holds one authoring step of a draft in one of three shapes (task, human or child workflow),
 * fixed by TargetKind at creation and never changed afterwards. Each factory and update method
 * routes its inputs through WorkflowStep's shared validation and normalization helpers, so a draft
 * step is held to the same field rules as a frozen step. The update methods validate every input
 * into locals before assigning any property. Snapshot then turns the draft into a WorkflowStep for
 * a given revision, choosing the factory by TargetKind.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// A work step of a <see cref="WorkflowDraft"/>, consumed (on Save) by <see cref="WorkflowRevision.Create"/>
/// to snapshot it into an immutable <see cref="WorkflowStep"/>. Unlike a frozen step, draft steps can be
/// replaced in-place by authoring (there is no per-step lifecycle on drafts — validation runs as a whole
/// graph at Save, not per mutation).
/// </summary>
public sealed class WorkflowDraftStep : Entity
{
    /// <summary>
    /// Backing list for RequestedAgentIds. It is filled once through WithRequestedAgents at
    /// creation and replaced as a whole by UpdateTask.
    /// </summary>
    private readonly List<Guid> _requestedAgentIds = [];
    /// <summary>
    /// Repository links owned by this step. Each one is created with this step's Id as its parent,
    /// and UpdateTask rebuilds them rather than editing them.
    /// </summary>
    private readonly List<WorkflowDraftStepRepository> _repositoryLinks = [];

    // EF Core constructor
    private WorkflowDraftStep() { }

    public required Guid WorkflowDraftId { get; init; }

    public WorkflowStepTargetKind TargetKind { get; private init; }
    public bool IsEntry { get; private set; }
    public string? Title { get; private set; }
    public string? Instructions { get; private set; }
    public IReadOnlyList<Guid> RequestedAgentIds => _requestedAgentIds;
    public IReadOnlyCollection<WorkflowDraftStepRepository> RepositoryLinks => _repositoryLinks;

    /// <summary>
    /// Builds a new collection from the current links on each read, so a caller holding an earlier
    /// result does not see later UpdateTask changes.
    /// </summary>
    public IReadOnlyCollection<Guid> RepositoryIds =>
        [.. _repositoryLinks.Select(x => x.RepositoryId)];
    public Guid? PreferredAgentResourceId { get; private set; }

    /// <summary>
    /// Provenance pointer back to the TaskTemplate the instructions were copied from at draft time — NOT a
    /// live link (see an RFC on draft-construction-from-templates for the chosen shape).
    /// </summary>
    public Guid? SourceTaskTemplateId { get; private init; }
    public int? SourceTaskTemplateVersion { get; private init; }
    public Guid? ChildWorkflowRevisionId { get; private init; }

    /// <summary>
    /// For a <see cref="WorkflowStepTargetKind.Human"/> step: the specific kind of structured input it's
    /// asking for (RFC:33/55) — null for any other <see cref="TargetKind"/>. Nothing outside a human
    /// step should read this.
    /// </summary>
    public HumanStepKind? HumanKind { get; private set; }
    public string? Prompt { get; private set; }
    public string? FieldsJson { get; private set; }
    public TimeSpan? ResponseWindow { get; private set; }
    public string? DefaultResponseOnTimeout { get; private set; }

    internal static WorkflowDraftStep CreateTask(
        Guid workflowDraftId,
        bool isEntry,
        string title,
        string instructions,
        IEnumerable<Guid> requestedAgentIds,
        Guid projectId,
        IEnumerable<Guid>? repositoryIds = null,
        Guid? preferredAgentResourceId = null,
        Guid? sourceTaskTemplateId = null,
        int? sourceTaskTemplateVersion = null)
    {
        // Title and instructions pass through the shared WorkflowStep checks. WithRequestedAgents
        // then fills the agent list on this same instance and returns it, which lets the
        // initializer chain straight into the assignment.
        var step = new WorkflowDraftStep
        {
            WorkflowDraftId = workflowDraftId,
            TargetKind = WorkflowStepTargetKind.Task,
            IsEntry = isEntry,
            Title = WorkflowStep.ValidateTitle(title),
            Instructions = WorkflowStep.NormalizeInstructions(instructions),
            PreferredAgentResourceId = preferredAgentResourceId,
            SourceTaskTemplateId = sourceTaskTemplateId,
            SourceTaskTemplateVersion = sourceTaskTemplateVersion,
        }.WithRequestedAgents(requestedAgentIds);
        // A null repositoryIds leaves the step with no links. The links take step.Id as their
        // parent, so they can only be built after the instance exists.
        if (repositoryIds is not null)
        {
            step._repositoryLinks.AddRange(
                WorkflowStep.ValidateRepositoryIds(repositoryIds)
                    .Select(repositoryId => WorkflowDraftStepRepository.Create(step.Id, projectId, repositoryId)));
        }
        return step;
    }

    /// <summary>
    /// Human steps leave Instructions, agents and repositories empty. Snapshot dereferences
    /// HumanKind and ResponseWindow with .Value, so it relies on this factory having set them.
    /// </summary>
    internal static WorkflowDraftStep CreateHuman(
        Guid workflowDraftId,
        bool isEntry,
        string title,
        HumanStepKind humanKind,
        string prompt,
        string fieldsJson,
        TimeSpan responseWindow,
        string? defaultResponseOnTimeout) =>
        new()
        {
            WorkflowDraftId = workflowDraftId,
            TargetKind = WorkflowStepTargetKind.Human,
            IsEntry = isEntry,
            Title = WorkflowStep.ValidateTitle(title),
            HumanKind = WorkflowStep.ValidateHumanKind(humanKind),
            Prompt = WorkflowStep.ValidateHumanPrompt(prompt),
            FieldsJson = WorkflowStep.NormalizeFieldsJson(fieldsJson),
            ResponseWindow = WorkflowStep.ValidateResponseWindow(responseWindow),
            DefaultResponseOnTimeout = WorkflowStep.NormalizeDefaultResponse(defaultResponseOnTimeout),
        };

    /// <summary>
    /// Snapshot's default branch uses ChildWorkflowRevisionId!.Value, so it treats any TargetKind
    /// other than Task or Human as this shape.
    /// </summary>
    internal static WorkflowDraftStep CreateWorkflow(Guid workflowDraftId, bool isEntry, string title, Guid childWorkflowRevisionId) =>
        new()
        {
            WorkflowDraftId = workflowDraftId,
            TargetKind = WorkflowStepTargetKind.Workflow,
            IsEntry = isEntry,
            Title = WorkflowStep.ValidateTitle(title),
            ChildWorkflowRevisionId = WorkflowStep.ValidateChildWorkflowRevisionId(childWorkflowRevisionId),
        };

    /// <summary>
    /// Each branch reads only the fields its factory set. For example, a Task step passes Title,
    /// Instructions, its agents and RepositoryIds, while its null HumanKind is never read.
    /// projectId is passed on for the new step's repository links.
    /// </summary>
    internal WorkflowStep Snapshot(Guid workflowRevisionId, Guid projectId) => TargetKind switch
    {
        WorkflowStepTargetKind.Task => WorkflowStep.CreateTask(workflowRevisionId, IsEntry, Title!, Instructions!, _requestedAgentIds, projectId, RepositoryIds, PreferredAgentResourceId, SourceTaskTemplateId, SourceTaskTemplateVersion),
        WorkflowStepTargetKind.Human => WorkflowStep.CreateHuman(workflowRevisionId, IsEntry, Title!, HumanKind!.Value, Prompt!, FieldsJson!, ResponseWindow!.Value, DefaultResponseOnTimeout),
        _ => WorkflowStep.CreateWorkflow(workflowRevisionId, IsEntry, Title!, ChildWorkflowRevisionId!.Value),
    };

    internal void UpdateHuman(
        bool isEntry,
        string title,
        HumanStepKind humanKind,
        string prompt,
        string fieldsJson,
        TimeSpan responseWindow,
        string? defaultResponseOnTimeout)
    {
        // All six values are validated into locals first, so the property assignments below begin
        // only after every check has returned.
        var validatedTitle = WorkflowStep.ValidateTitle(title);
        var validatedHumanKind = WorkflowStep.ValidateHumanKind(humanKind);
        var validatedPrompt = WorkflowStep.ValidateHumanPrompt(prompt);
        var validatedFieldsJson = WorkflowStep.NormalizeFieldsJson(fieldsJson);
        var validatedResponseWindow = WorkflowStep.ValidateResponseWindow(responseWindow);
        var validatedDefaultResponse = WorkflowStep.NormalizeDefaultResponse(defaultResponseOnTimeout);

        IsEntry = isEntry;
        Title = validatedTitle;
        HumanKind = validatedHumanKind;
        Prompt = validatedPrompt;
        FieldsJson = validatedFieldsJson;
        ResponseWindow = validatedResponseWindow;
        DefaultResponseOnTimeout = validatedDefaultResponse;
    }

    /// <summary>
    /// Used by <see cref="CreateTask"/> only.
    /// </summary>
    private WorkflowDraftStep WithRequestedAgents(IEnumerable<Guid> requestedAgentIds)
    {
        // Appends to the still-empty list. CreateTask calls this once per new instance.
        _requestedAgentIds.AddRange(WorkflowStep.ValidateRequestedAgentIds(requestedAgentIds));
        return this;
    }

    internal void UpdateTask(bool isEntry, string title, string instructions, IEnumerable<Guid> requestedAgentIds, Guid projectId, IEnumerable<Guid> repositoryIds, Guid? preferredAgentResourceId)
    {
        var validatedTitle = WorkflowStep.ValidateTitle(title);
        var validatedInstructions = WorkflowStep.NormalizeInstructions(instructions);
        var validatedAgentIds = WorkflowStep.ValidateRequestedAgentIds(requestedAgentIds);
        // The parameter is declared non-nullable but is still checked. Null is treated as an empty
        // set, which removes every existing repository link below.
        var validatedRepositoryIds = repositoryIds is null ? [] : WorkflowStep.ValidateRepositoryIds(repositoryIds);

        IsEntry = isEntry;
        Title = validatedTitle;
        Instructions = validatedInstructions;
        // Clear followed by AddRange replaces the whole agent list. An empty validated list
        // therefore leaves the step with no requested agents.
        _requestedAgentIds.Clear();
        _requestedAgentIds.AddRange(validatedAgentIds);
        _repositoryLinks.Clear();
        // Creates new link entities under this step's Id on every update instead of matching them
        // against the existing ones.
        _repositoryLinks.AddRange(
            validatedRepositoryIds.Select(repositoryId => WorkflowDraftStepRepository.Create(Id, projectId, repositoryId)));
        // Overwritten unconditionally, so passing null clears it. The SourceTaskTemplate fields
        // are init-only and keep their values from creation.
        PreferredAgentResourceId = preferredAgentResourceId;
    }
}
