/*
 * Defines one node of a workflow revision as a task, human or subworkflow step. Only three
 * internal factories build it, and each sets the target kind and fills just that kind's
 * properties. Every factory passes its raw inputs through the static Validate and Normalize
 * helpers. These trim text, enforce the length and range limits declared at the top, turn blank
 * optional text into null and throw ArgumentException on bad input, so a constructed step already
 * holds cleaned values. Task steps also own their agent id list and repository link entities, both
 * exposed read-only.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Workflows;

/// <summary>One node of a <see cref="WorkflowRevision" />.</summary>
/// <remarks>
///     Exactly one target kind per step.
/// </remarks>
public sealed class WorkflowStep : Entity
{
    /// <summary>
    /// Length limits count the UTF-16 characters of the trimmed text, not bytes.
    /// </summary>
    public const int MaxTitleLength = 300;
    public const int MaxInstructionsLength = 20_000;
    public const int MaxPromptLength = 8_192;
    public const int MaxFieldsJsonLength = 8_192;
    public const int MaxDefaultResponseLength = 8_192;
    /// <summary>
    /// ValidateResponseWindow treats both response-window bounds as inclusive.
    /// </summary>
    public static readonly TimeSpan MinResponseWindow = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan MaxResponseWindow = TimeSpan.FromDays(90);
    /// <summary>
    /// The backing lists are filled only inside CreateTask; the public properties expose them
    /// read-only.
    /// </summary>
    private readonly List<Guid> _requestedAgentIds = [];
    private readonly List<WorkflowStepRepository> _repositoryLinks = [];

    private WorkflowStep() { }

    public required Guid WorkflowRevisionId { get; init; }

    public WorkflowStepTargetKind TargetKind { get; private init; }

    public bool IsEntry { get; private init; }

    public string Title { get; private init; } = default!;

    // Task steps ---------------------------------------------------------

    public string? Instructions { get; private init; }

    public IReadOnlyList<Guid> RequestedAgentIds => _requestedAgentIds;

    public IReadOnlyCollection<WorkflowStepRepository> RepositoryLinks => _repositoryLinks;

    /// <summary>
    /// Projects the link entities to their repository ids, building a new collection on every read.
    /// </summary>
    public IReadOnlyCollection<Guid> RepositoryIds => [.. _repositoryLinks.Select(x => x.RepositoryId)];

    public Guid? PreferredAgentResourceId { get; private init; }

    /// <summary>Provenance only: the task template this step copied, and its version then.</summary>
    public Guid? SourceTaskTemplateId { get; private init; }

    public int? SourceTaskTemplateVersion { get; private init; }

    // Workflow (subworkflow) steps ---------------------------------------

    public Guid? ChildWorkflowRevisionId { get; private init; }

    // Human steps --------------------------------------------------------

    public HumanStepKind? HumanKind { get; private init; }

    public string? Prompt { get; private init; }

    public string? FieldsJson { get; private init; }

    public TimeSpan? ResponseWindow { get; private init; }

    public string? DefaultResponseOnTimeout { get; private init; }

    /// <summary>
    /// projectId is not stored on the step; it is copied into each repository link.
    /// </summary>
    internal static WorkflowStep CreateTask(
        Guid workflowRevisionId,
        bool isEntry,
        string title,
        string? instructions,
        IEnumerable<Guid> requestedAgentIds,
        Guid projectId,
        IEnumerable<Guid>? repositoryIds = null,
        Guid? preferredAgentResourceId = null,
        Guid? sourceTaskTemplateId = null,
        int? sourceTaskTemplateVersion = null)
    {
        // Only the task properties are set, leaving the human and subworkflow properties null,
        // which keeps each step to one target kind.
        var step = new WorkflowStep
        {
            WorkflowRevisionId = workflowRevisionId,
            TargetKind = WorkflowStepTargetKind.Task,
            IsEntry = isEntry,
            Title = ValidateTitle(title),
            Instructions = NormalizeInstructions(instructions),
            PreferredAgentResourceId = preferredAgentResourceId,
            SourceTaskTemplateId = sourceTaskTemplateId,
            SourceTaskTemplateVersion = sourceTaskTemplateVersion
        };
        // The agent id list must be non-empty, unlike repositories, which may be omitted or empty.
        step._requestedAgentIds.AddRange(ValidateRequestedAgentIds(requestedAgentIds));
        if (repositoryIds is not null)
        {
            // Each link records the step's Id as read at this point, together with the project and
            // repository.
            step._repositoryLinks.AddRange(ValidateRepositoryIds(repositoryIds)
                .Select(repositoryId => WorkflowStepRepository.Create(step.Id, projectId, repositoryId)));
        }
        return step;
    }

    /// <summary>
    /// Human steps require a prompt and a response window; the fields and the default response are
    /// optional and stored as null when blank.
    /// </summary>
    internal static WorkflowStep CreateHuman(
        Guid workflowRevisionId,
        bool isEntry,
        string title,
        HumanStepKind humanKind,
        string prompt,
        string? fieldsJson,
        TimeSpan responseWindow,
        string? defaultResponseOnTimeout)
        => new()
        {
            WorkflowRevisionId = workflowRevisionId,
            TargetKind = WorkflowStepTargetKind.Human,
            IsEntry = isEntry,
            Title = ValidateTitle(title),
            HumanKind = ValidateHumanKind(humanKind),
            Prompt = ValidateHumanPrompt(prompt),
            FieldsJson = NormalizeFieldsJson(fieldsJson),
            ResponseWindow = ValidateResponseWindow(responseWindow),
            DefaultResponseOnTimeout = NormalizeDefaultResponse(defaultResponseOnTimeout)
        };

    /// <summary>
    /// Subworkflow steps carry only a title and a non-empty child revision id.
    /// </summary>
    internal static WorkflowStep CreateWorkflow(
        Guid workflowRevisionId,
        bool isEntry,
        string title,
        Guid childWorkflowRevisionId)
        => new()
        {
            WorkflowRevisionId = workflowRevisionId,
            TargetKind = WorkflowStepTargetKind.Workflow,
            IsEntry = isEntry,
            Title = ValidateTitle(title),
            ChildWorkflowRevisionId = ValidateChildWorkflowRevisionId(childWorkflowRevisionId)
        };

    internal static string ValidateTitle(string title)
    {
        // Null throws ArgumentNullException, and empty or whitespace text throws
        // ArgumentException, before any trimming. The limit is checked on the trimmed text, so
        // padding around 300 characters is accepted.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        var normalized = title.Trim();
        if (normalized.Length > MaxTitleLength)
        {
            throw new ArgumentException($"Title must be at most {MaxTitleLength} characters.", nameof(title));
        }

        return normalized;
    }

    internal static string? NormalizeInstructions(string? instructions)
    {
        // Trims, then caps, then maps empty to null: null or "   " becomes null, and text whose
        // trimmed length is 20,000 passes even with surrounding spaces.
        var normalized = instructions?.Trim();
        if (normalized?.Length > MaxInstructionsLength)
        {
            throw new ArgumentException(
                $"Instructions must be at most {MaxInstructionsLength} characters.", nameof(instructions));
        }

        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    internal static Guid[] ValidateRequestedAgentIds(IEnumerable<Guid> requestedAgentIds)
    {
        ArgumentNullException.ThrowIfNull(requestedAgentIds);
        // Materialized once so the checks below do not enumerate the caller's sequence repeatedly.
        var items = requestedAgentIds.ToArray();
        // Rejects an empty list, any Guid.Empty and duplicates; for example, [a, a] fails because
        // Distinct yields one item against a length of two.
        if (items.Length == 0
            || items.Any(id => id == Guid.Empty)
            || items.Distinct().Count() != items.Length)
        {
            throw new ArgumentException(
                "RequestedAgentIds must contain non-empty unique ids.",
                nameof(requestedAgentIds));
        }

        return items;
    }

    internal static Guid[] ValidateRepositoryIds(IEnumerable<Guid> repositoryIds)
    {
        // Unlike agent ids, an empty list is accepted and only empty ids and duplicates are
        // rejected. There is no null check here; CreateTask skips the call when the sequence is
        // null.
        var items = repositoryIds.ToArray();
        if (items.Any(id => id == Guid.Empty) || items.Distinct().Count() != items.Length)
        {
            throw new ArgumentException(
                "RepositoryIds must contain non-empty, unique ids.",
                nameof(repositoryIds));
        }

        return items;
    }

    internal static HumanStepKind ValidateHumanKind(HumanStepKind humanKind)
    {
        // Catches values cast into the enum that match no declared member.
        if (!Enum.IsDefined(humanKind))
        {
            throw new ArgumentException("HumanKind is not a recognized human step kind.", nameof(humanKind));
        }

        return humanKind;
    }

    internal static string ValidateHumanPrompt(string prompt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        var normalized = prompt.Trim();
        if (normalized.Length > MaxPromptLength)
        {
            throw new ArgumentException($"Prompt must be at most {MaxPromptLength} characters.", nameof(prompt));
        }

        return normalized;
    }

    /// <summary>
    /// Follows the same trim, cap and blank-to-null rule as NormalizeInstructions, with the
    /// 8,192-character limit.
    /// </summary>
    internal static string? NormalizeFieldsJson(string? fieldsJson)
    {
        var normalized = fieldsJson?.Trim();
        if (normalized?.Length > MaxFieldsJsonLength)
        {
            throw new ArgumentException(
                $"FieldsJson must be at most {MaxFieldsJsonLength} characters.", nameof(fieldsJson));
        }

        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    /// <summary>
    /// Follows the same rule again; a blank default response is stored as null rather than as an
    /// empty string.
    /// </summary>
    internal static string? NormalizeDefaultResponse(string? defaultResponseOnTimeout)
    {
        var normalized = defaultResponseOnTimeout?.Trim();
        if (normalized?.Length > MaxDefaultResponseLength)
        {
            throw new ArgumentException(
                $"DefaultResponseOnTimeout must be at most {MaxDefaultResponseLength} characters.",
                nameof(defaultResponseOnTimeout));
        }

        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }

    internal static TimeSpan ValidateResponseWindow(TimeSpan responseWindow)
    {
        // Inclusive on both ends: exactly one minute or exactly 90 days passes, while 59 seconds
        // fails.
        if (responseWindow < MinResponseWindow || responseWindow > MaxResponseWindow)
        {
            throw new ArgumentException(
                $"ResponseWindow must be between {MinResponseWindow} and {MaxResponseWindow}.",
                nameof(responseWindow));
        }

        return responseWindow;
    }

    internal static Guid ValidateChildWorkflowRevisionId(Guid childWorkflowRevisionId)
    {
        // Only the empty id is rejected here.
        if (childWorkflowRevisionId == Guid.Empty)
        {
            throw new ArgumentException("ChildWorkflowRevisionId is required.", nameof(childWorkflowRevisionId));
        }

        return childWorkflowRevisionId;
    }
}
