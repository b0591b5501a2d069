using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// The structured-input request a workflow step has put to a human (RFC:33/55) — the single shared
/// primitive for both a workflow's own scheduled human step and an agent's mid-session ask, dispatched on
/// <see cref="HumanStepKind"/>. One exchange = one answer; "ask a follow-up" is a new row, not a multi-turn
/// chat.
///
/// Tenant-denormalized (<see cref="OrganizationId"/>/<see cref="ProjectId"/>, RFC:40's "sensitive execution
/// objects" class) — the dedicated human-answer endpoint authorizes via the split-resolution rule, not by
/// being routed through <see cref="ProjectScope"/>.
///
/// Immutable once resolved (<see cref="Resolve"/> sets terminal state exactly once) — the same anti-echo-
/// guard rationale as <see cref="WorkflowStepAttemptResult"/>: the row confirming "this was answered by X at
/// T" must not silently differ from itself by the time the agent's next turn reads it back.
/// </summary>
public sealed class WorkflowInteraction : Entity
{
    /// <summary>
    /// Bounds a human's approve/reject note (and an ask-UI free-text answer).
    /// </summary>
    public const int MaxResponseLength = 8192;

    // EF Core constructor
    private WorkflowInteraction() { }

    /// <summary>
    /// OrganizationId and ProjectId are copied onto the row so access checks can read them here
    /// without loading the step run.
    /// </summary>
    public required Guid WorkflowStepRunId { get; init; }
    public required Guid OrganizationId { get; init; }
    public required Guid ProjectId { get; init; }
    public HumanStepKind Kind { get; private init; }
    public string? Prompt { get; private init; }

    /// <summary>
    /// Only meaningful for <see cref="HumanStepKind.RunSchemaForm"/> — the <see cref="WorkflowDraftStep"/>
    /// `FieldsJson` convention (RFC:33 §7.2's ratified `Text`/`MultilineText`/`Select`/`Checkbox`/`Number`
    /// vocabulary), snapshotted onto this durable record at creation per <see cref="NodeRunModelSnapshot"/>'s
    /// own precedent reasoning (resolved once, stored, the client just renders what it returned).
    /// </summary>
    public string? FieldsJson { get; private init; }

    /// <summary>
    /// Required: Create rejects default, so every interaction has a real expiry time for Expire to
    /// act on.
    /// </summary>
    public DateTimeOffset Deadline { get; private init; }

    /// <summary>
    /// The pre-written response a human step records when its window expires unanswered — the same column
    /// <see cref="WorkflowStep"/>/<see cref="WorkflowDraft"/> use for their own human steps. Null for an
    /// ask-shaped interaction, whose expiry fails retryably instead (see <see cref="Expire"/>).
    /// </summary>
    public string? DefaultResponseOnTimeout { get; private init; }

    /// <summary>
    /// Status starts as the enum default, which IsPending and Resolve treat as open; the fields
    /// below stay null until Resolve runs.
    /// </summary>
    public InteractionStatus Status { get; private set; }
    public WorkflowOutcome? Outcome { get; private set; }
    public string? Response { get; private set; }
    public Guid? AnsweredByUserId { get; private set; }
    public DateTimeOffset? ResolvedAt { get; private set; }

    /// <summary>
    /// Whether this exchange still needs an answer — the retryable guard for "is there still an open
    /// interaction to answer" (RFC:34 §5.2's own reasoning against an admission-time checkpoint precondition,
    /// which would permanently break `Resume` after this resolved).
    /// </summary>
    public bool IsPending => Status == InteractionStatus.Pending;

    public static WorkflowInteraction Create(
        Guid workflowStepRunId,
        Guid organizationId,
        Guid projectId,
        HumanStepKind kind,
        string? prompt,
        string? fieldsJson,
        DateTimeOffset deadline,
        string? defaultResponseOnTimeout)
    {
        if (workflowStepRunId == Guid.Empty)
        {
            throw new ArgumentException("WorkflowStepRunId is required.", nameof(workflowStepRunId));
        }
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        }
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("ProjectId is required.", nameof(projectId));
        }
        // Enum.IsDefined stops casted integers that name no HumanStepKind from being stored.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentException("Kind is not a recognized human step kind.", nameof(kind));
        }
        if (deadline == default)
        {
            throw new ArgumentException("Deadline is required.", nameof(deadline));
        }

        // Prompt, fields and default response go through the same WorkflowStep validators as draft
        // steps, so a bad value throws here rather than returning a Result.
        return new WorkflowInteraction
        {
            WorkflowStepRunId = workflowStepRunId,
            OrganizationId = organizationId,
            ProjectId = projectId,
            Kind = kind,
            Prompt = WorkflowStep.ValidateHumanPrompt(prompt),
            FieldsJson = WorkflowStep.NormalizeFieldsJson(fieldsJson),
            Deadline = deadline,
            DefaultResponseOnTimeout = WorkflowStep.NormalizeDefaultResponse(defaultResponseOnTimeout),
        };
    }

    /// <summary>
    /// Approve and Reject both record Answered; only the outcome differs, Succeeded or Failed.
    /// </summary>
    public Result Approve(string? response, Guid answeredByUserId) =>
        Resolve(InteractionStatus.Answered, WorkflowOutcome.Succeeded, response, answeredByUserId);

    public Result Reject(string? response, Guid answeredByUserId) =>
        Resolve(InteractionStatus.Answered, WorkflowOutcome.Failed, response, answeredByUserId);

    /// <summary>
    /// The deadline-timeout path: always records <see cref="InteractionStatus.Expired"/>. A genuine
    /// ask-shaped interaction (no <see cref="DefaultResponseOnTimeout"/>) gets
    /// <see cref="WorkflowOutcome.FailedRetryableWithBackoff"/>; a configured-default human step gets
    /// <see cref="WorkflowOutcome.Succeeded"/> with the pre-written default — a human-opt-in deterministic
    /// approval, not a genuine ask.
    /// </summary>
    public Result Expire() => Resolve(
        InteractionStatus.Expired,
        DefaultResponseOnTimeout is null ? WorkflowOutcome.FailedRetryableWithBackoff : WorkflowOutcome.Succeeded,
        DefaultResponseOnTimeout,
        answeredByUserId: null);

    /// <summary>
    /// Cancel records no response and no user, and like every resolution fails with Conflict once
    /// the interaction is resolved.
    /// </summary>
    public Result Cancel() => Resolve(InteractionStatus.Cancelled, WorkflowOutcome.Cancelled, response: null, answeredByUserId: null);

    private Result Resolve(InteractionStatus status, WorkflowOutcome outcome, string? response, Guid? answeredByUserId)
    {
        // The terminal state is written once only; a second Approve, Expire or Cancel returns
        // Conflict and changes nothing.
        if (Status != InteractionStatus.Pending)
        {
            return Result.Failure(DomainError.Conflict("This interaction has already been resolved."));
        }
        // Null means no user, as for expiry and cancellation; Guid.Empty is refused so it is never
        // stored as an answering user.
        if (answeredByUserId == Guid.Empty)
        {
            return Result.Failure(DomainError.Validation("AnsweredByUserId must be null or a non-empty id."));
        }
        // The length is checked after trimming, so surrounding whitespace does not count towards
        // MaxResponseLength.
        var normalizedResponse = response?.Trim();
        if (normalizedResponse?.Length > MaxResponseLength)
        {
            return Result.Failure(DomainError.Validation($"Response must be at most {MaxResponseLength} characters."));
        }

        Status = status;
        Outcome = outcome;
        // Whitespace-only or empty responses are stored as null, so "no response" has a single
        // form.
        Response = string.IsNullOrEmpty(normalizedResponse) ? null : normalizedResponse;
        AnsweredByUserId = answeredByUserId;
        // Stamped from the system clock at resolution, not from Deadline, even for Expire.
        ResolvedAt = DateTimeOffset.UtcNow;

        return Result.Success();
    }
}
