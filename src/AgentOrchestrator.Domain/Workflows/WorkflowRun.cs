/*
 * Tracks one execution of a workflow revision, which may be nested under a step run of a root run,
 * through its status and accumulated counters. Start checks the ids and nesting depth and stamps
 * the start time. The Mark methods then move Status to a terminal value or to Cancelling. When the
 * current status does not allow a move, they return a Conflict result instead of throwing.
 * ConsumeRootTreeVisit and AddElapsedBuckets only ever grow their counters, so callers pass
 * per-execution amounts rather than totals.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>The execution of one compiled <see cref="WorkflowRevision" />.</summary>
/// <remarks>
///     A run holds one <see cref="WorkflowStepRun" /> per step visit.
/// </remarks>
public sealed class WorkflowRun : Entity
{
    /// <summary>
    /// Private so code outside the class gets a run through Start, where the id and depth rules are
    /// checked.
    /// </summary>
    private WorkflowRun() { }

    public required Guid WorkflowId { get; init; }

    public required Guid WorkflowRevisionId { get; init; }

    public WorkflowRunStatus Status { get; private set; }

    public DateTimeOffset StartedAt { get; private init; }

    public DateTimeOffset? CompletedAt { get; private set; }

    public DateTimeOffset? CancellationRequestedAt { get; private set; }

    /// <summary>Cumulative visit count of the root execution tree.</summary>
    public int RootTreeVisitCount { get; private set; } = 1;

    /// <summary>
    /// Running totals that only AddElapsedBuckets grows; the three seconds buckets start at zero.
    /// </summary>
    public double AgentSeconds { get; private set; }

    public double HumanWaitSeconds { get; private set; }

    public double QueueSeconds { get; private set; }

    public Guid? RootWorkflowRunId { get; private init; }

    public Guid? ParentWorkflowStepRunId { get; private init; }

    /// <summary>
    /// Starts at 1 for a root run; Start keeps it between 1 and WorkflowDraft.MaxNestedDepth and
    /// ties the value 1 to having no root run.
    /// </summary>
    public int Depth { get; private init; } = 1;

    /// <summary>Finalize-time summary and artifacts for the run.</summary>
    public ExecutionResultSnapshot TerminalResultSnapshot { get; private set; } = default!;

    public static WorkflowRun Start(
        Guid workflowId,
        Guid workflowRevisionId,
        Guid? rootWorkflowRunId = null,
        Guid? parentWorkflowStepRunId = null,
        int depth = 1)
    {
        if (workflowId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowId is required.", nameof(workflowId));
        }

        if (workflowRevisionId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowRevisionId is required.", nameof(workflowRevisionId));
        }

        // Comparing the nullable id with Guid.Empty is false for null, so null passes and only an
        // explicitly empty id is rejected.
        if (rootWorkflowRunId == Guid.Empty)
        {
            throw new ArgumentException("RootWorkflowRunId must be null or a non-empty id.", nameof(rootWorkflowRunId));
        }

        if (parentWorkflowStepRunId == Guid.Empty)
        {
            throw new ArgumentException("ParentWorkflowStepRunId must be null or a non-empty id.", nameof(parentWorkflowStepRunId));
        }

        if (depth < 1 || depth > WorkflowDraft.MaxNestedDepth)
        {
            throw new ArgumentException("Depth must be between 1 and 8.", nameof(depth));
        }

        // Root run and parent step run are set together, and a root run
        // is depth 1 -- a run whose root is absent cannot sit deeper, and a
        // deeper run cannot skip its root.
        if (rootWorkflowRunId.HasValue != parentWorkflowStepRunId.HasValue)
        {
            throw new ArgumentException(
                "RootWorkflowRunId and ParentWorkflowStepRunId must both be set or both be null.",
                nameof(parentWorkflowStepRunId));
        }

        // Throws when "no root run" and "depth is 1" disagree: a null root with depth 2 gives true
        // != false, and a set root with depth 1 gives false != true, so both fail.
        if (!rootWorkflowRunId.HasValue != (depth == 1))
        {
            throw new ArgumentException(
                "Depth must be 1 if and only if this is a root run (no RootWorkflowRunId).",
                nameof(depth));
        }

        // Status is not assigned here, so it keeps the enum's default value; the guards in the
        // Mark methods decide which first transition that value allows.
        return new WorkflowRun
        {
            WorkflowId = workflowId,
            WorkflowRevisionId = workflowRevisionId,
            StartedAt = DateTimeOffset.UtcNow,
            RootWorkflowRunId = rootWorkflowRunId,
            ParentWorkflowStepRunId = parentWorkflowStepRunId,
            Depth = depth
        };
    }

    /// <summary>
    /// The three terminal marks share one pattern: only a Running run moves, CompletedAt is
    /// stamped, and the given snapshot replaces TerminalResultSnapshot. A Cancelling run cannot
    /// succeed, fail or time out.
    /// </summary>
    public Result MarkSucceeded(ExecutionResultSnapshot? terminalResultSnapshot = null)
    {
        if (Status != WorkflowRunStatus.Running)
        {
            return Result.Failure(DomainError.Conflict($"Cannot succeed a run in status '{Status}'."));
        }

        Status = WorkflowRunStatus.Succeeded;
        CompletedAt = DateTimeOffset.UtcNow;
        TerminalResultSnapshot = terminalResultSnapshot!;
        return Result.Success();
    }

    public Result MarkFailed(ExecutionResultSnapshot? terminalResultSnapshot = null)
    {
        if (Status != WorkflowRunStatus.Running)
        {
            return Result.Failure(DomainError.Conflict($"Cannot fail a run in status '{Status}'."));
        }

        Status = WorkflowRunStatus.Failed;
        CompletedAt = DateTimeOffset.UtcNow;
        TerminalResultSnapshot = terminalResultSnapshot!;
        return Result.Success();
    }

    public Result MarkTimedOut(ExecutionResultSnapshot? terminalResultSnapshot = null)
    {
        if (Status != WorkflowRunStatus.Running)
        {
            return Result.Failure(DomainError.Conflict($"Cannot time out a run in status '{Status}'."));
        }

        Status = WorkflowRunStatus.TimedOut;
        CompletedAt = DateTimeOffset.UtcNow;
        TerminalResultSnapshot = terminalResultSnapshot!;
        return Result.Success();
    }

    public Result MarkCancelling()
    {
        // Repeating a cancel request succeeds without touching CancellationRequestedAt, so the
        // time of the first request is kept.
        if (Status == WorkflowRunStatus.Cancelling)
        {
            return Result.Success();
        }

        if (Status != WorkflowRunStatus.Running)
        {
            return Result.Failure(DomainError.Conflict($"Cannot cancel a run in status '{Status}'."));
        }

        Status = WorkflowRunStatus.Cancelling;
        CancellationRequestedAt = DateTimeOffset.UtcNow;
        return Result.Success();
    }

    public Result MarkCancelled(ExecutionResultSnapshot? terminalResultSnapshot = null)
    {
        // Accepts Running as well as Cancelling, so a run can be cancelled without a prior
        // MarkCancelling; in that case CancellationRequestedAt stays null.
        if (Status is not (WorkflowRunStatus.Running or WorkflowRunStatus.Cancelling))
        {
            return Result.Failure(DomainError.Conflict($"Cannot cancel a run in status '{Status}'."));
        }

        Status = WorkflowRunStatus.Cancelled;
        CompletedAt = DateTimeOffset.UtcNow;
        TerminalResultSnapshot = terminalResultSnapshot!;
        return Result.Success();
    }

    /// <summary>Consumes one unit of the root-tree visit budget.</summary>
    public Result ConsumeRootTreeVisit()
    {
        // The count starts at 1, so the first call raises it to 2. Once it equals
        // MaxRootTreeVisits, every call fails and leaves it unchanged, so this method never takes
        // it past that cap.
        if (RootTreeVisitCount >= WorkflowRevision.MaxRootTreeVisits)
        {
            return Result.Failure(DomainError.Conflict("The root execution tree's visit budget is exhausted."));
        }

        RootTreeVisitCount++;
        return Result.Success();
    }

    /// <summary>Adds this execution's measured elapsed-time buckets.</summary>
    public Result AddElapsedBuckets(double agentSeconds, double humanWaitSeconds, double queueSeconds)
    {
        // All three values are checked before any is added, so one negative bucket rejects the
        // whole call. For example, adding (2.5, 0, 1) to zero totals gives 2.5, 0 and 1.
        if (agentSeconds < 0 || humanWaitSeconds < 0 || queueSeconds < 0)
        {
            return Result.Failure(DomainError.Validation("Elapsed bucket seconds cannot be negative."));
        }

        AgentSeconds += agentSeconds;
        HumanWaitSeconds += humanWaitSeconds;
        QueueSeconds += queueSeconds;
        return Result.Success();
    }
}
