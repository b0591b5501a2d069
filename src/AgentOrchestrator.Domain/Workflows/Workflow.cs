/*
 * Models a project's workflow with a validated name and description, an archive flag, one draft
 * and the revisions published from it. Create and UpdateDetails apply the same trim-and-length
 * rules, but Create throws on bad input while UpdateDetails returns a failure result. PublishDraft
 * refuses if the workflow is archived or the newest revision already came from the current draft
 * version. Otherwise it has the draft build the revision, appends it and marks it current. Archive
 * sets the flag and bumps the draft version.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>Workflow aggregate root. Owns exactly one editable draft and immutable published revisions.</summary>
public sealed class Workflow : Entity
{
    public const int MaxNameLength = 200;
    public const int MaxDescriptionLength = 2000;
    /// <summary>
    /// Shared empty map passed to the draft when a caller gives no nested closure, so no dictionary
    /// is allocated per publish.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot> EmptyNestedClosure =
        new Dictionary<Guid, WorkflowNestedTargetSnapshot>();
    private readonly List<WorkflowRevision> _revisions = [];

    private Workflow()
    {
    }

    public required Guid ProjectId { get; init; }

    public string Name { get; private set; }

    public string? Description { get; private set; }

    public bool IsArchived { get; private set; }

    public Guid? CurrentPublishedRevisionId { get; private set; }

    public WorkflowDraft Draft { get; private set; }

    public IReadOnlyCollection<WorkflowRevision> Revisions => _revisions;

    public static Workflow Create(Guid projectId, string name, string? description = null)
    {
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("ProjectId is required.", nameof(projectId));
        }

        // The throwing normalizers run here. The draft is made afterwards because it needs the new
        // workflow's Id.
        var workflow = new Workflow
        {
            ProjectId = projectId,
            Name = NormalizeName(name),
            Description = NormalizeDescription(description)
        };
        workflow.Draft = WorkflowDraft.Create(workflow.Id);
        return workflow;
    }

    public Result UpdateDetails(string name, string? description)
    {
        // Both inputs are checked before either is assigned, so a failure leaves the name and
        // description unchanged.
        var normalizedName = TryNormalizeName(name);
        if (normalizedName.Error is not null)
        {
            return Result.Failure(normalizedName.Error);
        }

        var normalizedDescription = TryNormalizeDescription(description);
        if (normalizedDescription.Error is not null)
        {
            return Result.Failure(normalizedDescription.Error);
        }

        Name = normalizedName.Value!;
        Description = normalizedDescription.Value;
        return Result.Success();
    }

    public Result Archive()
    {
        if (IsArchived)
        {
            return Result.Failure(DomainError.Conflict("The workflow is already archived."));
        }

        IsArchived = true;
        Draft.IncrementVersion();
        return Result.Success();
    }

    public Result<WorkflowRevision> PublishDraft(
        int expectedDraftVersion,
        IReadOnlyDictionary<Guid, WorkflowNestedTargetSnapshot>? nestedClosure = null,
        int? revisionNumber = null)
    {
        if (IsArchived)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Conflict("An archived workflow cannot publish a new revision."));
        }

        // Takes the revision with the highest Number, not the last one added. With no revisions
        // this is null and the comparison below is false. For example, a newest SourceDraftVersion
        // of 4 with a Draft.Version of 5 gives a conflict.
        var sourceVersion = _revisions.MaxBy(revision => revision.Number)?.SourceDraftVersion;
        if (sourceVersion == Draft.Version - 1)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Conflict("This draft version has already been published."));
        }

        // A null number does not match this pattern, so only an explicit zero or negative value is
        // rejected.
        if (revisionNumber is <= 0)
        {
            return Result.Failure<WorkflowRevision>(DomainError.Validation("RevisionNumber must be a positive number."));
        }

        // Without an explicit number the revision gets Count + 1, for example 3 when two revisions
        // exist.
        var publishResult = Draft.Publish(
            Id,
            ProjectId,
            revisionNumber ?? _revisions.Count + 1,
            expectedDraftVersion,
            nestedClosure ?? EmptyNestedClosure);
        // A failure from the draft is returned as is, and the revisions list and current revision
        // id stay unchanged.
        if (publishResult.IsFailure)
        {
            return publishResult;
        }

        var revision = publishResult.Value!;
        _revisions.Add(revision);
        CurrentPublishedRevisionId = revision.Id;

        return Result.Success(revision);
    }

    /// <summary>
    /// Throwing wrappers used by Create, which has no Result to return a failure through.
    /// </summary>
    private static string NormalizeName(string name)
    {
        var result = TryNormalizeName(name);
        if (result.IsFailure)
        {
            throw new ArgumentException(result.Error!.Message, nameof(name));
        }

        return result.Value!;
    }

    private static string? NormalizeDescription(string? description)
    {
        var result = TryNormalizeDescription(description);
        if (result.IsFailure)
        {
            throw new ArgumentException(result.Error!.Message, nameof(description));
        }

        return result.Value;
    }

    private static Result<string> TryNormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<string>(DomainError.Validation("Name is required."));
        }

        // Length is checked after trimming, so "  Build  " is stored as "Build" and the
        // surrounding spaces don't count toward the 200-character limit.
        var normalized = name.Trim();
        return normalized.Length <= MaxNameLength
            ? Result.Success(normalized)
            : Result.Failure<string>(DomainError.Validation($"Name must be at most {MaxNameLength} characters."));
    }

    private static Result<string?> TryNormalizeDescription(string? description)
    {
        // Null stays null because the lifted comparison is false. Whitespace-only input trims to
        // empty and is stored as null.
        var normalized = description?.Trim();
        return normalized?.Length > MaxDescriptionLength
            ? Result.Failure<string?>(DomainError.Validation($"Description must be at most {MaxDescriptionLength} characters."))
            : Result.Success(string.IsNullOrEmpty(normalized) ? null : normalized);
    }
}
