using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Executions;

public sealed class Execution : Entity
{
    /// <summary>
    /// Bound applied after trimming; a longer reported session id is dropped to null rather than
    /// truncated.
    /// </summary>
    public const int MaxProviderSessionIdLength = 200;

    /// <summary>
    /// Starts at 1 because the created execution is itself the first attempt; each RequeueForRetry
    /// adds one.
    /// </summary>
    public int AttemptCount { get; private set; } = 1;

    private Execution()
    {
    }

    public required Guid TaskId { get; init; }
    public Guid? AgentResourceId { get; private set; }

    /// <summary>
    /// The dispatched node that claimed THIS attempt; null while unclaimed.
    /// </summary>
    public Guid? ExecutionNodeId { get; private set; }
    public ExecutionStatus Status { get; private set; }
    public Workspace? Workspace { get; private set; }

    public DateTimeOffset? StartedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }

    /// <summary>
    /// When the current attempt began doing work (set on the first transition
    /// to Preparing or Running; cleared on retry). Pairs with <see cref="CompletedAt"/> to form the
    /// interval the accumulated agent time is summed over.
    /// </summary>
    public DateTimeOffset? AttemptStartedAt { get; private set; }

    /// <summary>
    /// Summed wall-clock execution seconds across attempts — each attempt contributes
    /// completed - attempt-start when it reaches a terminal status. Null until the
    /// first attempt completes.
    /// </summary>
    public double? AccumulatedAgentSeconds { get; private set; }

    /// <summary>
    /// CLI session identifier reported by the node for this execution, so a later
    /// attempt can resume the session. Null until reported.
    /// </summary>
    public string? ProviderSessionId { get; private set; }

    /// <summary>
    /// Set while this execution is pinned to a specific node. An explicit value
    /// claims only that node; null means any capable node may claim it.
    /// Cleared when the continuation pin is released.
    /// </summary>
    public Guid? RequiredExecutionNodeId { get; private set; }

    /// <summary>
    /// Session continuation id: this attempt should resume the provider's
    /// conversation identified by this id. Null for a cold start.
    /// </summary>
    public string? ResumeFromSessionId { get; private set; }

    /// <summary>
    /// The agent key the resumed session ran under. Null when none was supplied.
    /// </summary>
    public string? ResumeFromAgentKey { get; private set; }

    /// <summary>
    /// Marks this execution as a session continuation.
    /// </summary>
    public void ContinueFromSession(string? providerSessionId, string? providerAgentKey = null)
    {
        // Uses the same normalization as reported ids, so a malformed resume target becomes null
        // and the attempt starts cold.
        ResumeFromSessionId = NormalizeProviderSessionId(providerSessionId);
        // Blank or whitespace agent keys collapse to null; otherwise the key is stored trimmed.
        ResumeFromAgentKey = string.IsNullOrWhiteSpace(providerAgentKey)
            ? null
            : providerAgentKey.Trim();
    }

    /// <summary>
    /// Allows an unstarted continuation to dispatch wherever its Task's Assignee
    /// can now run, dropping the node pin and the resume target.
    /// </summary>
    public void ReleaseContinuationPin()
    {
        // All three are cleared together so an unpinned execution never keeps a resume target from
        // a node it may no longer run on.
        RequiredExecutionNodeId = null;
        ResumeFromSessionId = null;
        ResumeFromAgentKey = null;
    }

    /// <summary>
    /// Records the session id the node reported. Normalized and validated first:
    /// only ordinary identifier characters survive. Malformed values fail closed
    /// to null.
    /// </summary>
    public void RecordProviderSessionId(string? providerSessionId)
    {
        ProviderSessionId = NormalizeProviderSessionId(providerSessionId);
    }

    /// <summary>
    /// Returns the trimmed id only when it is 1 to 200 characters, does not start with '-', and
    /// holds only ASCII letters, digits and '-', '.', ':', '_'. For example, " abc-1 " becomes
    /// "abc-1", "-x" becomes null and "a b" becomes null.
    /// </summary>
    private static string? NormalizeProviderSessionId(string? providerSessionId)
    {
        if (string.IsNullOrWhiteSpace(providerSessionId))
        {
            return null;
        }

        var trimmed = providerSessionId.Trim();
        // A leading '-' is refused even though '-' is allowed later in the id.
        if (trimmed.Length > MaxProviderSessionIdLength || trimmed[0] == '-')
        {
            return null;
        }

        foreach (var ch in trimmed)
        {
            var ok = char.IsAsciiLetterOrDigit(ch)
                     || ch is '-' or '.' or ':' or '_';
            if (!ok)
            {
                return null;
            }
        }

        return trimmed;
    }
    public string? FailureReason { get; private set; }
    public ExecutionResultSnapshot? ResultSnapshot { get; private set; }
    public DateTimeOffset? NextAttemptAt { get; private set; }
    public DateTimeOffset? DeadLetteredAt { get; private set; }
    public bool IsDeadLettered => DeadLetteredAt is not null;
    /// <summary>
    /// Refers only to the most recent retry; each RequeueForRetry overwrites it.
    /// </summary>
    public bool WasRevivedFromDeadLetter { get; private set; }

    /// <summary>
    /// Empty ids are rejected for task, agent resource and required node, but executionNodeId is
    /// not checked.
    /// </summary>
    public static Execution Create(
        Guid taskId,
        Guid? agentResourceId = null,
        Guid? executionNodeId = null,
        Guid? requiredExecutionNodeId = null)
    {
        if (taskId == Guid.Empty) throw new ArgumentException("TaskId is required.", nameof(taskId));
        if (agentResourceId == Guid.Empty) throw new ArgumentException("AgentResourceId must be null or a non-empty id.", nameof(agentResourceId));
        if (requiredExecutionNodeId == Guid.Empty) throw new ArgumentException("RequiredExecutionNodeId must be null or a non-empty id.", nameof(requiredExecutionNodeId));

        return new Execution
        {
            TaskId = taskId,
            AgentResourceId = agentResourceId,
            ExecutionNodeId = executionNodeId,
            RequiredExecutionNodeId = requiredExecutionNodeId
        };
    }

    /// <summary>
    /// Creates an execution with a caller-assigned id, such as one rebuilt from a claim.
    /// </summary>
    public static Execution Register(Guid id, Guid taskId, Guid? agentResourceId = null, Guid? executionNodeId = null)
    {
        if (id == Guid.Empty) throw new ArgumentException("Execution id is required.", nameof(id));

        var execution = Create(taskId, agentResourceId, executionNodeId);
        execution.Id = id;
        return execution;
    }

    public Result AssignAgentResource(Guid agentResourceId)
    {
        if (agentResourceId == Guid.Empty)
        {
            return Result.Failure(DomainError.Validation("AgentResourceId is required."));
        }

        // The resource can only change before work starts; reassigning the same id is an
        // idempotent success.
        if (Status is not (ExecutionStatus.Pending or ExecutionStatus.Queued))
        {
            return Result.Failure(DomainError.Conflict($"Cannot assign AgentResource in status '{Status}'."));
        }

        if (AgentResourceId is Guid existing && existing != agentResourceId)
        {
            return Result.Failure(DomainError.Conflict("Execution already has a different AgentResourceId."));
        }

        AgentResourceId = agentResourceId;
        return Result.Success();
    }

    /// <summary>
    /// Unlike AssignAgentResource, this succeeds even when no resource is assigned.
    /// </summary>
    public Result ClearAgentResourceAssignment()
    {
        if (Status is not (ExecutionStatus.Pending or ExecutionStatus.Queued))
        {
            return Result.Failure(DomainError.Conflict($"Cannot clear AgentResource in status '{Status}'."));
        }

        AgentResourceId = null;
        return Result.Success();
    }

    public Result AssignWorkspace(Workspace workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // Checked before the already-assigned test, so a workspace for another execution reports
        // that conflict first.
        if (workspace.ExecutionId != Id)
        {
            return Result.Failure(DomainError.Conflict("Workspace belongs to a different execution."));
        }

        if (Workspace is not null)
        {
            return Result.Failure(DomainError.Conflict("Execution already has a workspace."));
        }

        Workspace = workspace;
        return Result.Success();
    }

    /// <summary>
    /// No status or empty-id check; the caller decides when a node may claim the attempt.
    /// </summary>
    public void AssignNode(Guid executionNodeId)
    {
        ExecutionNodeId = executionNodeId;
    }

    /// <summary>
    /// Queued to Queued is allowed, so repeated queueing is harmless.
    /// </summary>
    public Result MarkQueued()
    {
        if (Status is not (ExecutionStatus.Pending or ExecutionStatus.Queued))
        {
            return Result.Failure(DomainError.Conflict($"Cannot queue execution in status '{Status}'."));
        }

        Status = ExecutionStatus.Queued;
        return Result.Success();
    }

    /// <summary>
    /// Preparing requires an assigned AgentResource; Pending can skip Queued.
    /// </summary>
    public Result MarkPreparing()
    {
        if (Status is not (ExecutionStatus.Pending or ExecutionStatus.Queued))
        {
            return Result.Failure(DomainError.Conflict($"Cannot prepare execution in status '{Status}'."));
        }

        if (AgentResourceId is null)
        {
            return Result.Failure(DomainError.Conflict("Cannot prepare execution before an AgentResource is assigned."));
        }

        Status = ExecutionStatus.Preparing;
        // ??= keeps the first anchor, so time spent preparing counts toward the attempt.
        AttemptStartedAt ??= DateTimeOffset.UtcNow;
        return Result.Success();
    }

    public Result MarkStarted()
    {
        if (Status != ExecutionStatus.Preparing)
        {
            return Result.Failure(DomainError.Conflict($"Cannot start execution in status '{Status}'."));
        }

        Status = ExecutionStatus.Running;
        StartedAt = DateTimeOffset.UtcNow;
        // A run handed straight to an agent (no pooled workspace preparation) still
        // has worked-on time; anchor it at the start.
        AttemptStartedAt ??= DateTimeOffset.UtcNow;
        return Result.Success();
    }

    public Result MarkSucceeded(ExecutionResultSnapshot? resultSnapshot = null)
    {
        if (Status != ExecutionStatus.Running)
        {
            return Result.Failure(DomainError.Conflict($"Cannot succeed execution in status '{Status}'."));
        }

        Status = ExecutionStatus.Succeeded;
        CompletedAt = DateTimeOffset.UtcNow;
        AccumulateAgentTime();
        ResultSnapshot = resultSnapshot;
        return Result.Success();
    }

    /// <summary>
    /// Any non-terminal status can fail, and so can an already Failed execution. Re-failing
    /// overwrites the reason and CompletedAt and adds the interval to the total a second time.
    /// </summary>
    public Result MarkFailed(string reason, ExecutionResultSnapshot? resultSnapshot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        if (Status is ExecutionStatus.Succeeded or ExecutionStatus.Cancelled or ExecutionStatus.TimedOut)
        {
            return Result.Failure(DomainError.Conflict($"Cannot fail execution in status '{Status}'."));
        }

        Status = ExecutionStatus.Failed;
        FailureReason = reason;
        CompletedAt = DateTimeOffset.UtcNow;
        AccumulateAgentTime();
        ResultSnapshot = resultSnapshot;
        return Result.Success();
    }

    /// <summary>
    /// Cancelled to Cancelled is not rejected, so a repeat cancel adds the interval to the total
    /// again.
    /// </summary>
    public Result MarkCancelled(ExecutionResultSnapshot? resultSnapshot = null)
    {
        if (Status is ExecutionStatus.Succeeded or ExecutionStatus.Failed or ExecutionStatus.TimedOut)
        {
            return Result.Failure(DomainError.Conflict($"Cannot cancel execution in status '{Status}'."));
        }

        Status = ExecutionStatus.Cancelled;
        CompletedAt = DateTimeOffset.UtcNow;
        AccumulateAgentTime();
        ResultSnapshot = resultSnapshot;
        return Result.Success();
    }

    /// <summary>
    /// Marks the execution TimedOut. Distinct from <c>Failed</c> at the domain level so
    /// reconciliation and diagnostics can tell stuck-handshake failures
    /// from ordinary runtime failures. Rejects transitions out of the other terminal
    /// statuses with <see cref="DomainError.Conflict"/>.
    /// </summary>
    public Result MarkTimedOut(string? reason = null, ExecutionResultSnapshot? resultSnapshot = null)
    {
        if (Status is ExecutionStatus.Succeeded or ExecutionStatus.Failed or ExecutionStatus.Cancelled)
        {
            return Result.Failure(DomainError.Conflict($"Cannot time out execution in status '{Status}'."));
        }

        Status = ExecutionStatus.TimedOut;
        FailureReason = reason ?? "Execution timed out.";
        CompletedAt = DateTimeOffset.UtcNow;
        AccumulateAgentTime();
        ResultSnapshot = resultSnapshot;
        return Result.Success();
    }

    /// <summary>
    /// Adds CompletedAt minus AttemptStartedAt. For example, 09:00:00 to 09:01:30 adds 90 seconds,
    /// so 90 plus an earlier 30 gives 120. Nothing is added when either time is null, such as a
    /// cancel before preparing, or when the interval is negative.
    /// </summary>
    private void AccumulateAgentTime()
    {
        if (AttemptStartedAt is not { } startedAt
            || CompletedAt is not { } completedAt)
        {
            return;
        }

        var seconds = (completedAt - startedAt).TotalSeconds;
        if (seconds < 0)
        {
            return;
        }

        AccumulatedAgentSeconds = (AccumulatedAgentSeconds ?? 0) + seconds;
    }

    /// <summary>
    /// Attaches a snapshot only when none exists; it never replaces one, and the return value says
    /// whether it was attached.
    /// </summary>
    public bool TryAttachResultSnapshot(ExecutionResultSnapshot resultSnapshot)
    {
        if (ResultSnapshot is not null)
        {
            return false;
        }

        ResultSnapshot = resultSnapshot;
        return true;
    }

    /// <summary>
    /// Only Failed or TimedOut can be retried. AccumulatedAgentSeconds and FailureReason survive,
    /// while per-attempt state is reset so the next attempt starts cold and unpinned.
    /// </summary>
    public Result RequeueForRetry(DateTimeOffset? nextAttemptAt)
    {
        if (Status is not (ExecutionStatus.Failed or ExecutionStatus.TimedOut))
        {
            return Result.Failure(DomainError.Conflict($"Cannot retry execution in status '{Status}'."));
        }

        Status = ExecutionStatus.Pending;
        AttemptCount++;
        NextAttemptAt = nextAttemptAt;
        // Records whether the execution was dead-lettered before this retry so
        // the operator queue can render the Revived chip. Set before the
        // DeadLetteredAt clear below.
        WasRevivedFromDeadLetter = IsDeadLettered;
        DeadLetteredAt = null;
        // The resource is dropped, so the retried attempt must be assigned again before
        // MarkPreparing succeeds.
        AgentResourceId = null;
        ExecutionNodeId = null;
        Workspace = null;
        StartedAt = null;
        CompletedAt = null;
        AttemptStartedAt = null;
        ProviderSessionId = null;
        ResumeFromSessionId = null;
        ResumeFromAgentKey = null;
        RequiredExecutionNodeId = null;
        ResultSnapshot = null;
        return Result.Success();
    }

    /// <summary>
    /// ??= keeps the first timestamp, so repeat dead-lettering is an idempotent success.
    /// </summary>
    public Result MarkDeadLettered(DateTimeOffset deadLetteredAt)
    {
        if (Status is not (ExecutionStatus.Failed or ExecutionStatus.TimedOut))
        {
            return Result.Failure(DomainError.Conflict($"Cannot dead-letter execution in status '{Status}'."));
        }

        DeadLetteredAt ??= deadLetteredAt;
        return Result.Success();
    }
}
