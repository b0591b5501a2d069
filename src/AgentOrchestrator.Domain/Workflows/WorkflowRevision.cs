using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// The immutable snapshot <see cref="WorkflowRun"/> freezes onto for its whole lifetime (RFC:55 D-6 — a
/// running run is never affected by a later draft Save), produced once per <see cref="WorkflowDraft.Save"/>.
/// The draft UI's rename-before-editing step edits <see cref="Workflow"/>, never any revision of it, so a
/// run's audit trail (its <see cref="WorkflowStepRun"/>s and transcripts) stays attached to the revision —
/// and therefore the instructions — it actually ran against (RFC:55 §7.2/§15.3, and §7.4's archive rule —
/// archiving affects future editing only, never a frozen revision or an already-created run).
/// </summary>
public sealed class WorkflowRevision : Entity
{
    /// <summary>
    /// Bounds <see cref="WorkflowRun.ConsumeRootTreeVisit"/>'s entry-step re-visit counting (RFC:55 Mechanism
    /// A): caps how many times a run may re-enter its root/entry step, via looping outcome edges or Retry's
    /// non-traversal re-runs alike — two otherwise-untracked paths back into the same step.
    /// </summary>
    public const int MaxRootTreeVisits = 1000;

    /// <summary>
    /// Owned by the revision and filled only in Create; the read-only views below expose them
    /// without any mutator.
    /// </summary>
    private readonly List<WorkflowStep> _steps = [];
    private readonly List<WorkflowEdge> _edges = [];

    // EF Core constructor
    private WorkflowRevision() { }

    public required Guid WorkflowId { get; init; }

    /// <summary>
    /// Per-workflow monotonic (RFC:55) — matches this workflow's own <see cref="WorkflowDraft.Version"/>,
    /// but assigned by its own per-workflow max-query (<c>OnRevisionCreated</c>), not by the draft: each
    /// workflow's revisions are a distinct history.
    /// </summary>
    public int Number { get; private init; }

    public IReadOnlyCollection<WorkflowStep> Steps => _steps;
    public IReadOnlyCollection<WorkflowEdge> Edges => _edges;

    /// <summary>
    /// The draft version this revision was snapshotted from — provenance only, no identity rule (§7.2).
    /// </summary>
    public int SourceDraftVersion { get; private init; }

    /// <summary>
    /// Runs draft steps before draft edges because edges look up their endpoints in the map built
    /// from the steps.
    /// </summary>
    internal static WorkflowRevision Create(
        Guid workflowId,
        Guid projectId,
        int number,
        int sourceDraftVersion,
        IEnumerable<WorkflowDraftStep> draftSteps,
        IEnumerable<WorkflowDraftEdge> draftEdges)
    {
        var workflowRevision = new WorkflowRevision
        {
            WorkflowId = workflowId,
            Number = number,
            SourceDraftVersion = sourceDraftVersion,
        };

        // Maps each draft step id to its new frozen step id so edges point at this revision's
        // steps, not the draft's.
        var draftStepIdToStepId = new Dictionary<Guid, Guid>();
        foreach (var draftStep in draftSteps)
        {
            var step = draftStep.Snapshot(workflowRevision.Id, projectId);
            // A duplicate draft step id would overwrite its earlier mapping; the indexer does not
            // throw.
            draftStepIdToStepId[draftStep.Id] = step.Id;
            workflowRevision._steps.Add(step);
        }

        foreach (var draftEdge in draftEdges)
        {
            // Throws KeyNotFoundException if an edge names a step not in draftSteps, so a dangling
            // draft edge aborts the whole snapshot.
            var edge = WorkflowEdge.Create(
                workflowRevision.Id,
                draftStepIdToStepId[draftEdge.SourceStepId],
                draftEdge.Outcome,
                draftStepIdToStepId[draftEdge.TargetStepId],
                draftEdge.MaxTraversals,
                draftEdge.IsContinuation);
            workflowRevision._edges.Add(edge);
        }

        return workflowRevision;
    }
}
