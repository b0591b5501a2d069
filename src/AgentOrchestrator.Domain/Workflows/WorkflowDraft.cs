/*
 * Holds an editable workflow graph of steps and outcome-labelled edges, and guards every change
 * with an optimistic version check. Each public mutator first compares the caller's
 * expectedVersion with Version, then validates, then changes the lists and increments Version only
 * on success, so a failed call leaves both the graph and Version untouched. Errors come back as
 * Result failures, and ArgumentExceptions thrown by the step factories and updaters become
 * validation errors. Publish runs whole-graph checks in a fixed order, each later check relying on
 * the earlier ones: limits, single entry, edge endpoints, per-outcome uniqueness, reachability,
 * cycle bounds, step shapes, continuation edges, nested targets. It then builds a WorkflowRevision
 * from the step and edge lists.
 */
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// The mutable working copy of a Workflow's graph (ADR-0037). Steps and edges live in this aggregate rather than as
/// their own tables; publishing a Draft produces an immutable WorkflowRevision and leaves the Draft available for
/// further edits (ADR-0028). Version is bumped on every structural change so a publish can optimistically reject a
/// Draft that changed under it.
/// </summary>
public sealed class WorkflowDraft : Entity
{
    /// <summary>
    /// The add methods enforce these step and edge caps, and Publish checks them again;
    /// MinTraversals and MaxTraversalsCap bound an edge's optional MaxTraversals inclusively, so 1
    /// and 100 pass while 0 and 101 fail.
    /// </summary>
    public const int MaxSteps = 200;
    public const int MaxEdges = 800;
    public const int MinTraversals = 1;
    public const int MaxTraversalsCap = 100;
    /// <summary>
    /// Depth counts the publishing workflow as level 1 and its direct children as level 2, so at
    /// most 7 levels of nesting can sit below it; the closure cap counts the revision being
    /// published plus every distinct nested revision, which leaves room for 99 nested ones.
    /// </summary>
    public const int MaxNestedDepth = 8;
    public const int MaxNestedClosureRevisions = 100;

    /// <summary>
    /// Only this class's methods change these lists, and each successful change bumps Version;
    /// outside code sees them through the read-only properties below.
    /// </summary>
    private readonly List<WorkflowDraftStep> _steps = [];
    private readonly List<WorkflowDraftEdge> _edges = [];

    public required Guid WorkflowId { get; init; }
    /// <summary>
    /// Starts at 1 and only grows; callers pass the value they last read as expectedVersion, and a
    /// mismatch yields a Conflict before any other check runs.
    /// </summary>
    public int Version { get; private set; } = 1;

    /// <summary>
    /// Lets other code in the assembly make outstanding expectedVersion values stale without
    /// changing the graph.
    /// </summary>
    internal void IncrementVersion()
    {
        Version++;
    }

    public IReadOnlyCollection<WorkflowDraftStep> Steps => _steps;
    public IReadOnlyCollection<WorkflowDraftEdge> Edges => _edges;

    /// <summary>
    /// Construction goes through Create only, so a draft always starts with a WorkflowId, empty
    /// lists and Version 1.
    /// </summary>
    private WorkflowDraft()
    {
    }

    internal static WorkflowDraft Create(Guid workflowId) => new() { WorkflowId = workflowId };

    public Result<WorkflowDraftStep> AddTaskStep(
        int expectedVersion,
        bool isEntry,
        string title,
        string instructions,
        IEnumerable<Guid> requestedAgentIds,
        IEnumerable<Guid>? repositoryIds = null,
        Guid? preferredAgentResourceId = null,
        Guid? projectId = null,
        Guid? sourceTaskTemplateId = null,
        int? sourceTaskTemplateVersion = null)
    {
        // The version check comes first, so a stale caller gets a Conflict rather than a
        // validation error computed against a graph it has not seen.
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Conflict("The workflow draft has changed."));
        }

        // Uses >= so the add that would make the count 201 is refused; once 200 steps are present,
        // no further step of any kind can be added.
        if (_steps.Count >= MaxSteps)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation($"A workflow draft may contain at most {MaxSteps} steps."));
        }

        var fieldsError = ValidateTaskFieldInvariants(repositoryIds, projectId, preferredAgentResourceId);
        if (fieldsError is not null)
        {
            return Result.Failure<WorkflowDraftStep>(fieldsError);
        }

        // Example: an id with a null version fails here; both null or both set continue.
        if (sourceTaskTemplateId.HasValue != sourceTaskTemplateVersion.HasValue)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation(
                "SourceTaskTemplateId and SourceTaskTemplateVersion must both be set or both be null."));
        }
        // A null id compares unequal to Guid.Empty, so only an explicitly empty id is rejected.
        if (sourceTaskTemplateId == Guid.Empty)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation(
                "SourceTaskTemplateId must be null or a non-empty id."));
        }

        WorkflowDraftStep step;
        try
        {
            // A missing projectId is passed as Guid.Empty; the check above ensures that happens
            // only when no repository ids were given.
            step = WorkflowDraftStep.CreateTask(Id, isEntry, title, instructions, requestedAgentIds, projectId ?? Guid.Empty, repositoryIds, preferredAgentResourceId, sourceTaskTemplateId, sourceTaskTemplateVersion);
        }
        catch (ArgumentException ex)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation(ex.Message));
        }

        // The step is appended only after creation succeeded, and Version increments only then, so
        // a failed factory call leaves the draft unchanged.
        _steps.Add(step);
        Version++;
        return Result.Success(step);
    }

    public Result<WorkflowDraftStep> UpdateTaskStep(
        int expectedVersion,
        Guid stepId,
        bool isEntry,
        string title,
        string instructions,
        IEnumerable<Guid> requestedAgentIds,
        IEnumerable<Guid>? repositoryIds = null,
        Guid? preferredAgentResourceId = null,
        Guid? projectId = null)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Conflict("The workflow draft has changed."));
        }

        // The lookup covers this draft only; a step id from another draft yields NotFound.
        var step = _steps.SingleOrDefault(x => x.Id == stepId);
        if (step is null)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.NotFound(nameof(WorkflowDraftStep), stepId));
        }

        // An update cannot change a step's kind: a Workflow or Human step id sent here is refused
        // rather than converted.
        if (step.TargetKind != WorkflowStepTargetKind.Task)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation("This step is not a Task step."));
        }

        var fieldsError = ValidateTaskFieldInvariants(repositoryIds, projectId, preferredAgentResourceId);
        if (fieldsError is not null)
        {
            return Result.Failure<WorkflowDraftStep>(fieldsError);
        }

        try
        {
            // The step is modified in place, so the returned instance is the one held in _steps;
            // Version is bumped only if UpdateTask returns normally.
            step.UpdateTask(isEntry, title, instructions, requestedAgentIds, projectId ?? Guid.Empty, repositoryIds, preferredAgentResourceId);
        }
        catch (ArgumentException ex)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation(ex.Message));
        }

        Version++;
        return Result.Success(step);
    }

    public Result RemoveStep(int expectedVersion, Guid stepId)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure(DomainError.Conflict("The workflow draft has changed."));
        }

        var step = _steps.SingleOrDefault(x => x.Id == stepId);
        if (step is null)
        {
            return Result.Failure(DomainError.NotFound(nameof(WorkflowDraftStep), stepId));
        }

        // Edges must be removed or redirected first, so removing a step never leaves an edge
        // pointing at a missing step.
        if (_edges.Any(edge => edge.SourceStepId == stepId || edge.TargetStepId == stepId))
        {
            return Result.Failure(DomainError.Conflict("This step cannot be removed while an edge still references it."));
        }

        _steps.Remove(step);
        Version++;
        return Result.Success();
    }

    // RepositoryIds require a non-empty ProjectId, and a PreferredAgentResourceId must be null or a non-empty id;
    // the per-type requirements stay on the Domain factories.
    private static DomainError? ValidateTaskFieldInvariants(IEnumerable<Guid>? repositoryIds, Guid? projectId, Guid? preferredAgentResourceId)
    {
        // Example: repository ids [r1] with projectId null or Guid.Empty fail; an empty or null
        // repository list passes whatever the project id is.
        if (repositoryIds is not null && repositoryIds.Any() && !(projectId is not null && projectId.Value != Guid.Empty))
        {
            return DomainError.Validation("ProjectId is required when RepositoryIds are provided.");
        }

        // A null value compares unequal to Guid.Empty, so omitting the preferred agent resource
        // passes.
        if (preferredAgentResourceId == Guid.Empty)
        {
            return DomainError.Validation("PreferredAgentResourceId must be null or a non-empty id.");
        }

        return null;
    }

    public Result<WorkflowDraftStep> AddWorkflowStep(int expectedVersion, bool isEntry, string title, Guid childWorkflowRevisionId)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Conflict("The workflow draft has changed."));
        }

        // Only an empty id is rejected here; whether the revision resolves, shares the project or
        // nests too deeply is checked at publish against the resolved closure.
        if (childWorkflowRevisionId == Guid.Empty)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation("ChildWorkflowRevisionId is required."));
        }

        if (_steps.Count >= MaxSteps)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation($"A workflow draft may contain at most {MaxSteps} steps."));
        }

        WorkflowDraftStep step;
        try
        {
            step = WorkflowDraftStep.CreateWorkflow(Id, isEntry, title, childWorkflowRevisionId);
        }
        catch (ArgumentException ex)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation(ex.Message));
        }

        _steps.Add(step);
        Version++;
        return Result.Success(step);
    }

    public Result<WorkflowDraftStep> AddHumanStep(
        int expectedVersion,
        bool isEntry,
        string title,
        HumanStepKind humanKind,
        string prompt,
        TimeSpan responseWindow,
        string? fieldsJson = null,
        string? defaultResponseOnTimeout = null)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Conflict("The workflow draft has changed."));
        }

        if (_steps.Count >= MaxSteps)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation($"A workflow draft may contain at most {MaxSteps} steps."));
        }

        WorkflowDraftStep step;
        try
        {
            // Any ArgumentException from CreateHuman becomes a validation error;
            // ValidateHumanShape checks the Human step's shape again at publish.
            step = WorkflowDraftStep.CreateHuman(Id, isEntry, title, humanKind, prompt, fieldsJson, responseWindow, defaultResponseOnTimeout);
        }
        catch (ArgumentException ex)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation(ex.Message));
        }

        _steps.Add(step);
        Version++;
        return Result.Success(step);
    }

    public Result<WorkflowDraftStep> UpdateHumanStep(
        int expectedVersion,
        Guid stepId,
        bool isEntry,
        string title,
        HumanStepKind humanKind,
        string prompt,
        TimeSpan responseWindow,
        string? fieldsJson = null,
        string? defaultResponseOnTimeout = null)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Conflict("The workflow draft has changed."));
        }

        var step = _steps.SingleOrDefault(x => x.Id == stepId);
        if (step is null)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.NotFound(nameof(WorkflowDraftStep), stepId));
        }

        // A Task or Workflow step id is refused here, as UpdateTaskStep refuses non-Task steps.
        if (step.TargetKind != WorkflowStepTargetKind.Human)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation("This step is not a Human step."));
        }

        try
        {
            step.UpdateHuman(isEntry, title, humanKind, prompt, fieldsJson, responseWindow, defaultResponseOnTimeout);
        }
        catch (ArgumentException ex)
        {
            return Result.Failure<WorkflowDraftStep>(DomainError.Validation(ex.Message));
        }

        Version++;
        return Result.Success(step);
    }

    public Result<WorkflowDraftEdge> AddEdge(
        int expectedVersion,
        Guid sourceStepId,
        WorkflowOutcome outcome,
        Guid targetStepId,
        int? maxTraversals = null,
        bool isContinuation = false)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Conflict("The workflow draft has changed."));
        }

        // Enum.IsDefined rejects integer values cast to WorkflowOutcome that have no named member.
        if (!Enum.IsDefined(outcome))
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Validation("Outcome is not a recognized name."));
        }

        // A null bound passes and means no traversal limit; that is allowed while editing but
        // fails at publish if the edge ends up inside a cycle.
        if (ValidateMaxTraversals(maxTraversals) is { } error)
        {
            return Result.Failure<WorkflowDraftEdge>(error);
        }

        if (_edges.Count >= MaxEdges)
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Validation($"A workflow draft may contain at most {MaxEdges} edges."));
        }

        // Source and target may be the same step; such a self-loop is its own cycle and so needs
        // MaxTraversals before it can be published.
        if (_steps.All(step => step.Id != sourceStepId))
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Validation("The edge's source step does not exist in this draft."));
        }

        if (_steps.All(step => step.Id != targetStepId))
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Validation("The edge's target step does not exist in this draft."));
        }

        // At most one edge per (source, outcome) pair; the same target may still be reached
        // through several outcomes.
        if (_edges.Any(edge => edge.SourceStepId == sourceStepId && edge.Outcome == outcome))
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Conflict("The source step already has an outgoing edge for this outcome."));
        }

        // Create is called only after every argument check has passed, so appending the edge and
        // bumping Version happen together.
        var edge = WorkflowDraftEdge.Create(Id, sourceStepId, outcome, targetStepId, maxTraversals, isContinuation);
        _edges.Add(edge);
        Version++;
        return Result.Success(edge);
    }

    public Result<WorkflowDraftEdge> ReplaceEdge(
        int expectedVersion,
        Guid edgeId,
        Guid targetStepId,
        int? maxTraversals = null,
        bool isContinuation = false)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Conflict("The workflow draft has changed."));
        }

        var edge = _edges.SingleOrDefault(candidate => candidate.Id == edgeId);
        if (edge is null)
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.NotFound(nameof(WorkflowDraftEdge), edgeId));
        }

        if (ValidateMaxTraversals(maxTraversals) is { } error)
        {
            return Result.Failure<WorkflowDraftEdge>(error);
        }

        if (_steps.All(step => step.Id != targetStepId))
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Validation("The edge's target step does not exist in this draft."));
        }

        // Only the target, the bound and the continuation flag change; source and outcome stay, so
        // the per-outcome uniqueness kept by AddEdge still holds.
        edge.Replace(targetStepId, maxTraversals, isContinuation);
        Version++;
        return Result.Success(edge);
    }

    public Result<WorkflowDraftEdge> RemoveEdge(int expectedVersion, Guid edgeId)
    {
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.Conflict("The workflow draft has changed."));
        }

        var edge = _edges.SingleOrDefault(candidate => candidate.Id == edgeId);
        if (edge is null)
        {
            return Result.Failure<WorkflowDraftEdge>(DomainError.NotFound(nameof(WorkflowDraftEdge), edgeId));
        }

        // Removing an edge can leave its former target unreachable; that is detected only at
        // publish.
        _edges.Remove(edge);
        Version++;
        return Result.Success(edge);
    }

    /// <summary>
    /// The range is inclusive: 1 and 100 pass, while 0, negatives and 101 fail.
    /// </summary>
    private static DomainError? ValidateMaxTraversals(int? maxTraversals) => maxTraversals switch
    {
        null => null,
        < MinTraversals or > MaxTraversalsCap => DomainError.Validation($"MaxTraversals must be between {MinTraversals} and {MaxTraversalsCap}."),
        _ => null,
    };

    /// <summary>
    /// Publish-time validation: unreachable steps; edges that point outside the Workflow; a cycle edge
    /// missing a bounded MaxTraversals; any Step with more than one outgoing edge on the same Outcome;
    /// cross-Project or unresolvable nested Workflow targets (per <paramref name="nestedClosure"/>, which Guid ->
    /// ChildRevisionIds the caller resolved for every entry-step's closure); nested depth beyond
    /// <see cref="MaxNestedDepth"/>; a nested closure beyond <see cref="MaxNestedClosureRevisions"/> distinct
    /// revisions.
    /// </summary>
    internal Result<WorkflowRevision> Publish(
        Guid workflowId,
        Guid projectId,
        int revisionNumber,
        int expectedVersion,
        IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot> nestedClosure)
    {
        // Publish compares versions too, so publishing against a stale view fails with a Conflict.
        if (expectedVersion != Version)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Conflict("The workflow draft has changed."));
        }

        // Uses > because a full draft of exactly 200 steps or 800 edges is valid to publish.
        if (_steps.Count > MaxSteps)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Validation($"A workflow draft may contain at most {MaxSteps} steps."));
        }

        if (_edges.Count > MaxEdges)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Validation($"A workflow draft may contain at most {MaxEdges} edges."));
        }

        // An empty draft also fails here. Requiring exactly one entry keeps the SingleOrDefault in
        // FindUnreachableStepIds from throwing on several entries.
        if (_steps.Count(step => step.IsEntry) != 1)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Validation("A published workflow revision must have exactly one entry step."));
        }

        // Checking edge endpoints against this set before the cycle check means every endpoint
        // later has a component entry, so the indexer lookups there cannot miss.
        var stepIds = _steps.Select(step => step.Id).ToHashSet();
        foreach (var edge in _edges)
        {
            if (!stepIds.Contains(edge.SourceStepId) || !stepIds.Contains(edge.TargetStepId))
            {
                return Result.Failure<WorkflowRevision>(DomainError.Validation("A workflow edge references a step outside this draft."));
            }

            if (!Enum.IsDefined(edge.Outcome))
            {
                return Result.Failure<WorkflowRevision>(DomainError.Validation("A workflow edge has an unrecognized outcome name."));
            }
        }

        // Groups by (source, outcome); any group of two or more is a duplicate, for example two
        // edges for the same outcome from one step.
        var duplicateOutcomes = _edges
            .GroupBy(edge => (edge.SourceStepId, edge.Outcome))
            .Any(group => group.Count() > 1);
        if (duplicateOutcomes)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Validation("A step may have at most one outgoing edge per outcome."));
        }

        var outgoingByStepId = BuildAdjacency();

        // Only edges are followed, whatever their outcome: a step is reachable if some chain of
        // edges leads to it from the entry step.
        if (FindUnreachableStepIds(outgoingByStepId).Length > 0)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Validation("Every step must be reachable from the entry step."));
        }

        // Tarjan gives every step a component number, and an edge whose endpoints share a
        // component lies on a cycle. Example: A->B and B->A put both steps in one component, so
        // both edges need MaxTraversals; an edge A->C leaving that cycle does not.
        var componentByStepId = ComputeStronglyConnectedComponents(outgoingByStepId);
        var badCycleEdge = _edges.Any(edge =>
            edge.MaxTraversals is null &&
            componentByStepId[edge.SourceStepId] == componentByStepId[edge.TargetStepId]);
        if (badCycleEdge)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Validation(
                "An edge that sits in a cycle must specify a bounded MaxTraversals."));
        }

        // Step shapes are checked before nested targets because ValidateNestedTargets reads
        // ChildWorkflowRevisionId!.Value, which is known to be non-null only once every Workflow
        // step has passed this check.
        if (ValidateStepShapes() is { } stepShapeError)
        {
            return Result.Failure<WorkflowRevision>(stepShapeError);
        }

        if (ValidateContinuationEdges() is { } continuationError)
        {
            return Result.Failure<WorkflowRevision>(continuationError);
        }

        var nestedTargetResult = ValidateNestedTargets(workflowId, projectId, nestedClosure);
        if (nestedTargetResult.IsFailure)
        {
            return Result.Failure<WorkflowRevision>(nestedTargetResult.Error);
        }

        // The revision receives Version as it was before the increment; the increment then makes
        // every expectedVersion read before the publish stale.
        var revision = WorkflowRevision.Create(workflowId, projectId, revisionNumber, Version, _steps, _edges);
        Version++;
        return Result.Success(revision);
    }

    /// <summary>
    /// Per-step shape checks that don't depend on other steps or the graph: a Task step must request at least one
    /// agent; a Workflow step must reference a child revision; a Human step must carry a recognized kind, a
    /// non-blank prompt, an in-range response window, and no agent, repository or nested-target fields.
    /// </summary>
    private DomainError? ValidateStepShapes()
    {
        foreach (var step in _steps)
        {
            if (!Enum.IsDefined(step.TargetKind))
            {
                return DomainError.Validation("A workflow step has an unrecognized target kind.");
            }

            // Any defined kind other than Workflow or Human takes the default arm and is checked
            // as a Task step.
            var stepError = step.TargetKind switch
            {
                WorkflowStepTargetKind.Workflow => step.ChildWorkflowRevisionId is null || step.ChildWorkflowRevisionId.Value == Guid.Empty
                    ? DomainError.Validation("A Workflow step must reference a published child revision.")
                    : null,
                WorkflowStepTargetKind.Human => ValidateHumanShape(step),
                _ => step.RequestedAgentIds.Count == 0
                    ? DomainError.Validation("A Task step must request at least one agent.")
                    : null,
            };
            if (stepError is not null)
            {
                return stepError;
            }
        }

        return null;
    }

    /// <summary>
    /// ADR-0053: a continuation edge must both leave and lead into a Task step, the only kind that holds a
    /// conversation. It also may not lead into a step that can only run on <see cref="BuiltInAgentCatalog.Codex"/>,
    /// which does not support resuming.
    /// </summary>
    private DomainError? ValidateContinuationEdges()
    {
        // Only edges flagged IsContinuation are checked; other edges may connect steps of any
        // kind.
        foreach (var edge in _edges.Where(edge => edge.IsContinuation))
        {
            // A missing target or source is skipped rather than reported, because Publish has
            // already rejected edges whose endpoints lie outside the draft.
            var target = _steps.SingleOrDefault(step => step.Id == edge.TargetStepId);
            if (target is null)
            {
                continue;
            }

            var source = _steps.SingleOrDefault(step => step.Id == edge.SourceStepId);
            if (source is not null && source.TargetKind != WorkflowStepTargetKind.Task)
            {
                return DomainError.ContinuationEdgeNotAllowed(
                    "A continuation edge must leave a Task step, which is the only kind that holds a conversation.");
            }

            if (target.TargetKind != WorkflowStepTargetKind.Task)
            {
                return DomainError.ContinuationEdgeNotAllowed(
                    "A continuation edge must lead to a Task step, which is the only kind that holds a conversation.");
            }

            // Rejects only when every requested agent is that built-in agent; a step that also
            // lists any other agent passes. An empty list passes here, but ValidateStepShapes has
            // already rejected Task steps with no agents.
            if (target.RequestedAgentIds.Count > 0 && target.RequestedAgentIds.All(id => id == BuiltInAgentCatalog.Codex.Id))
            {
                return DomainError.ContinuationEdgeNotAllowed(
                    "A continuation edge cannot lead to a step that can only run on codex, which does not support resuming.");
            }
        }

        return null;
    }

    /// <summary>
    /// ADR-0054: a Human step's shape -- a kind from the Domain's own HumanStepKind set, a non-blank Prompt,
    /// a ResponseWindow in the allowed range, and no agent fields. Whether the kind is implemented is the
    /// Application's concern, not the Domain's.
    /// </summary>
    private static DomainError? ValidateHumanShape(WorkflowDraftStep step)
    {
        // A null HumanKind fails the pattern and is reported the same way as an undefined value.
        if (step.HumanKind is not { } humanKind || !Enum.IsDefined(humanKind))
        {
            return DomainError.Validation("A Human step must declare a recognized human step kind.");
        }

        if (string.IsNullOrWhiteSpace(step.Prompt))
        {
            return DomainError.Validation("A Human step must have a prompt.");
        }

        // Both bounds are inclusive and come from WorkflowStep, so draft and published steps share
        // one range; a null window fails.
        if (step.ResponseWindow is not { } responseWindow || responseWindow < WorkflowStep.MinResponseWindow || responseWindow > WorkflowStep.MaxResponseWindow)
        {
            return DomainError.Validation("A Human step must have a response window within the allowed range.");
        }

        // Any single populated field fails, for example a Human step with one repository id.
        if (step.RequestedAgentIds.Count > 0 || step.RepositoryIds.Count > 0 ||
            step.PreferredAgentResourceId is not null || step.ChildWorkflowRevisionId is not null)
        {
            return DomainError.Validation("A Human step must not carry agent, repository or nested-target fields.");
        }

        return null;
    }

    /// <summary>
    /// Validates every referenced nested Workflow target against the already-resolved
    /// <paramref name="nestedClosure"/> (callers run inside a single read transaction and can resolve the whole
    /// closure up front).
    /// </summary>
    private Result ValidateNestedTargets(
        Guid workflowId,
        Guid projectId,
        IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot> nestedClosure)
    {
        // Only this draft's own Workflow steps are roots, and they seed the walk at depth 2.
        var entryNestedIds = _steps
            .Where(step => step.TargetKind == WorkflowStepTargetKind.Workflow)
            .Select(step => step.ChildWorkflowRevisionId!.Value)
            .Distinct()
            .ToArray();

        if (entryNestedIds.Length == 0)
        {
            return Result.Success();
        }

        // The project and archive checks apply to these direct targets; deeper revisions in the
        // walk are checked only for resolution, depth and self-nesting.
        foreach (var requested in entryNestedIds)
        {
            if (!nestedClosure.TryGetValue(requested, out var snapshot))
            {
                return Result.Failure(DomainError.Validation("A nested Workflow step references a revision that could not be resolved."));
            }

            if (snapshot.ProjectId != projectId)
            {
                return Result.Failure(DomainError.Validation("A nested Workflow target must belong to the same Project."));
            }

            if (snapshot.IsWorkflowArchived)
            {
                return Result.Failure(DomainError.Validation("An archived Workflow cannot become a new nested target."));
            }
        }

        // A breadth-first walk over the snapshots' ChildRevisionIds that records, for each
        // revision, the longest depth found so far.
        var depthByRevisionId = new Dictionary<Guid, int>();
        var queue = new Queue<Guid>();
        foreach (var requested in entryNestedIds)
        {
            depthByRevisionId[requested] = 2;
            queue.Enqueue(requested);
        }

        var discovered = new HashSet<Guid>(entryNestedIds);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Depth is checked on dequeue, before resolving, so in a chain where the ninth level
            // is reached, the walk fails when that revision is dequeued.
            if (depthByRevisionId[current] > MaxNestedDepth)
            {
                return Result.Failure(DomainError.Validation($"Nested Workflow depth cannot exceed {MaxNestedDepth}."));
            }

            // A child id that is not in nestedClosure fails here when it is dequeued.
            if (!nestedClosure.TryGetValue(current, out var snapshot))
            {
                return Result.Failure(DomainError.Validation("A nested Workflow closure references a revision that could not be resolved."));
            }

            // A nested target cannot be the very Workflow being published.
            if (snapshot.WorkflowId == workflowId)
            {
                // Workflow ids are compared, not revision ids, so any revision of the publishing
                // workflow anywhere in the closure is refused.
                return Result.Failure(DomainError.Validation("A Workflow cannot nest itself, directly or indirectly."));
            }

            foreach (var childId in snapshot.ChildRevisionIds)
            {
                // Every child is recorded for the closure count, even when its depth does not
                // change.
                discovered.Add(childId);
                var childDepth = depthByRevisionId[current] + 1;
                // A child is re-enqueued whenever a longer path to it appears, so its depth is
                // that of the longest chain. If the snapshots formed a loop, depths would keep
                // rising until one exceeds MaxNestedDepth, which ends the walk with a failure.
                if (!depthByRevisionId.TryGetValue(childId, out var existingDepth) || childDepth > existingDepth)
                {
                    depthByRevisionId[childId] = childDepth;
                    queue.Enqueue(childId);
                }
            }
        }

        // The +1 counts the revision being published; 99 discovered revisions pass, while 100
        // fail.
        if (discovered.Count + 1 > MaxNestedClosureRevisions)
        {
            return Result.Failure(DomainError.Validation($"A revision's nested closure may contain at most {MaxNestedClosureRevisions} distinct revisions."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Steps with no outgoing edges get no key, which is why both users look up targets with
    /// TryGetValue; a target appears twice when two outcomes lead to it.
    /// </summary>
    private Dictionary<Guid, Guid[]> BuildAdjacency()
    {
        return _edges
            .GroupBy(edge => edge.SourceStepId)
            .ToDictionary(group => group.Key, group => group.Select(edge => edge.TargetStepId).ToArray());
    }

    private Guid[] FindUnreachableStepIds(Dictionary<Guid, Guid[]> outgoingByStepId)
    {
        // With no entry step, every id is returned as unreachable; Publish has already required
        // exactly one entry.
        var entry = _steps.SingleOrDefault(step => step.IsEntry);
        if (entry is null)
        {
            return _steps.Select(step => step.Id).ToArray();
        }

        var reachable = new HashSet<Guid> { entry.Id };
        var queue = new Queue<Guid>();
        queue.Enqueue(entry.Id);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!outgoingByStepId.TryGetValue(current, out var targets))
            {
                continue;
            }

            foreach (var target in targets)
            {
                // HashSet.Add returns false for a step already seen, so each step is enqueued at
                // most once and cycles do not loop forever.
                if (!reachable.Add(target))
                {
                    continue;
                }

                queue.Enqueue(target);
            }
        }

        // The result keeps the order of _steps.
        return _steps.Where(step => !reachable.Contains(step.Id)).Select(step => step.Id).ToArray();
    }

    /// <summary>
    /// Tarjan's algorithm, iterative variant isn't needed here — a Workflow is capped at <see cref="MaxSteps"/> and
    /// <see cref="MaxEdges"/> (tiny relative to the call stack), so plain recursion stays well within the stack.
    /// </summary>
    private Dictionary<Guid, int> ComputeStronglyConnectedComponents(Dictionary<Guid, Guid[]> outgoingByStepId)
    {
        // nextIndex numbers steps in visit order; lowlinkOf holds the smallest index reachable
        // from a step among steps still on the stack; componentOf is the result.
        var nextIndex = 0;
        var indexOf = new Dictionary<Guid, int>();
        var lowlinkOf = new Dictionary<Guid, int>();
        var onStack = new HashSet<Guid>();
        var stack = new Stack<Guid>();
        var componentOf = new Dictionary<Guid, int>();
        var nextComponent = 0;

        void StrongConnect(Guid step)
        {
            indexOf[step] = nextIndex;
            lowlinkOf[step] = nextIndex;
            nextIndex++;
            stack.Push(step);
            onStack.Add(step);

            if (outgoingByStepId.TryGetValue(step, out var targets))
            {
                foreach (var target in targets)
                {
                    // An unvisited target is recursed into, and its lowlink is then taken. A
                    // visited target still on the stack is in the current component, so its index
                    // bounds this step's lowlink. A visited target off the stack belongs to a
                    // finished component and is ignored.
                    if (!indexOf.TryGetValue(target, out var targetIndex))
                    {
                        StrongConnect(target);
                        lowlinkOf[step] = Math.Min(lowlinkOf[step], lowlinkOf[target]);
                    }
                    else if (onStack.Contains(target))
                    {
                        lowlinkOf[step] = Math.Min(lowlinkOf[step], targetIndex);
                    }
                }
            }

            // A step whose lowlink is below its own index belongs to a component rooted at an
            // earlier step, so it stays on the stack.
            if (lowlinkOf[step] != indexOf[step])
            {
                return;
            }

            // This step is a component root: it and everything above it on the stack form one
            // component. Example: for A->B->A, B gets lowlink 0 from A and returns without
            // popping; A then pops B and A into component 0.
            var component = nextComponent++;
            Guid pop;
            do
            {
                pop = stack.Pop();
                onStack.Remove(pop);
                componentOf[pop] = component;
            }
            while (pop != step);
        }

        // Starting a search from every unvisited step gives every step id a component, including
        // steps that no edge reaches.
        foreach (var step in _steps)
        {
            if (!indexOf.ContainsKey(step.Id))
            {
                StrongConnect(step.Id);
            }
        }

        return componentOf;
    }
}
