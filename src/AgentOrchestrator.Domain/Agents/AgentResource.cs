using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Agents;

/// <summary>
/// Configured agent resource of one organization. Owner and pooled-account rules are enforced in
/// Create and AssignOwner, so a row that breaks them is never built through these paths.
/// </summary>
public sealed class AgentResource : Entity
{
    public const int MaxDisplayNameLength = 200;
    public const int MaxDescriptionLength = 2000;
    public const int MaxCredentialReferenceIdLength = 200;
    public const int MaxModelLength = 100;
    public const int MaxReasoningEffortLength = 50;

    /// <summary>
    /// New resources start enabled; only Disable and Enable change this afterwards.
    /// </summary>
    public bool IsEnabled { get; private set; } = true;

    #pragma warning disable CS8618
    /// <summary>
    /// Parameterless constructor for materialization only; Create is the validating entry point.
    /// </summary>
    private AgentResource() { }
    #pragma warning restore CS8618

    public required Guid OrganizationId { get; init; }

    public required Guid AgentId { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; private set; }

    public required AgentAccessMode AccessMode { get; init; }

    public string? CredentialReferenceId { get; private set; }

    /// <summary>
    /// Optional explicit model for this configured resource (e.g. <c>claude-sonnet-4-5</c>).
    /// When set, it overrides Task.Model/agent routing and is sent to the provider adapter.
    /// </summary>
    public string? Model { get; private set; }

    /// <summary>How this resource drives its CLI agent (read-only analysis, standard edit, or unattended). ADR-028.</summary>
    public AgentExecutionMode? ExecutionMode { get; private set; }

    /// <summary>
    /// Human-chosen reasoning effort for this configured resource (ADR-048): one of
    /// <see cref="ReasoningEffortLevel"/>, or null for the provider's own default. Deliberately
    /// operator-chosen and resource-scoped — see that type for why this is not derived from the
    /// task's workflow step like iteration limits are.
    /// </summary>
    public string? ReasoningEffort { get; private set; }

    // ------------------------------------------------ pinned routing (ADR-048 §3)

    /// <summary>
    /// Pinned execution node — when non-null, <c>LocalAgentWorker</c> only picks this AgentExecution when
    /// <c>ExecutionNode.Id</c> matches. Null means "any matching node" via the resource allocator
    /// (existing fleet routing).
    /// </summary>
    public Guid? ExecutionNodeId { get; private set; }

    /// <summary>
    /// Advisory identity echo recorded on AgentExecution for audit. Not yet part of routing authorization —
    /// see ADR-048 §3 for the rationale and the pending fleet bearer-token cascade.
    /// </summary>
    public Guid? OwnerUserId { get; private set; }

    // ------------------------------------------------ provider compliance (ADR-066)

    /// <summary>
    /// ADR-066 §4. Set only at creation, deliberately — see the entity
    /// configuration for why there is no public setter and no migration for this flag.
    /// </summary>
    public bool IsPooledServiceAccount { get; private init; }

    /// <summary>
    /// The agent keys whose subscription is <b>one user's own</b> plan, and which therefore
    /// require an owner on a Subscription resource (ADR-066).
    /// </summary>
    public static IReadOnlyList<string> OwnerAttestedAgentKeys { get; } =
        [BuiltInAgentCatalog.ClaudeCode.Key, BuiltInAgentCatalog.Codex.Key, BuiltInAgentCatalog.CursorCli.Key];

    /// <summary>
    /// Why this configuration or access is refused, or <c>null</c> if it is permitted — ADR-066 §4's
    /// predicates, in one place, consulted by both <see cref="Create"/> (no unsafe row is ever
    /// persisted) and <see cref="AssignOwner"/>.
    /// </summary>
    public static string? DescribeProviderComplianceProblem(
        string? agentKey, AgentAccessMode accessMode, Guid? ownerUserId, bool isPooledServiceAccount)
    {
        // Checks run in a fixed order, so the pooled-flag errors take precedence over the
        // missing-owner error when several apply.
        if (isPooledServiceAccount && agentKey != BuiltInAgentCatalog.CursorCli.Key)
        {
            return "IsPooledServiceAccount is valid only for 'cursor-cli' resources — it names Cursor's own Enterprise Service Account path, which no other provider has (ADR-066 §4).";
        }

        // Pooled account and owner are mutually exclusive, even on a cursor-cli resource.
        if (isPooledServiceAccount && ownerUserId is not null)
        {
            return "A pooled service account carries no OwnerUserId — set one or the other (ADR-066 §9).";
        }

        // An owner is demanded only for Subscription rows of claude-code, codex or cursor-cli that
        // are not pooled. Api rows and other agent keys pass with no owner.
        if (accessMode == AgentAccessMode.Subscription && !isPooledServiceAccount
            && ownerUserId is null && RequiresOwner(agentKey))
        {
            // One OwnerUserId on a Subscription row names a person whose plan runs tasks for
            // EVERYONE routed to it — ADR-066 §2.
            return $"OwnerUserId is required for a Subscription '{agentKey}' resource: it is one person's plan, and the platform must know whose (ADR-066 §2).";
        }

        // Null means permitted. A null agentKey passes every check because it matches no key here.
        return null;
    }

    /// <summary>
    /// Unlike DescribeProviderComplianceProblem, this ignores the pooled flag and only reports
    /// whether the field is read at all.
    /// </summary>
    public static bool RequiresOwnerAttestation(string? agentKey, AgentAccessMode accessMode) =>
        accessMode == AgentAccessMode.Subscription && RequiresOwner(agentKey);

    /// <summary>
    /// Must list the same keys as OwnerAttestedAgentKeys; the two are kept in step by hand.
    /// </summary>
    private static bool RequiresOwner(string? agentKey) =>
        agentKey == BuiltInAgentCatalog.ClaudeCode.Key
        || agentKey == BuiltInAgentCatalog.Codex.Key
        || agentKey == BuiltInAgentCatalog.CursorCli.Key;

    /// <summary>
    /// Compliance is checked only when agentKey is supplied. Without it, ownerUserId and
    /// isPooledServiceAccount are stored as given, apart from the Guid.Empty check.
    /// </summary>
    public static AgentResource Create(
        Guid organizationId,
        Guid agentId,
        string displayName,
        AgentAccessMode accessMode,
        string? credentialReferenceId = null,
        string? description = null,
        string? model = null,
        AgentExecutionMode? executionMode = null,
        string? reasoningEffort = null,
        // Optional so existing callers (tests, seeds) are unaffected; supplied by the onboarding path, which knows the agent.
        string? agentKey = null,
        Guid? ownerUserId = null,
        bool isPooledServiceAccount = false)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (agentId == Guid.Empty) throw new ArgumentException("AgentId is required.", nameof(agentId));
        if (!Enum.IsDefined(accessMode)) throw new ArgumentOutOfRangeException(nameof(accessMode), accessMode, "AccessMode is invalid.");
        // Guid.Empty is refused as an owner; null is the only way to say "no owner".
        if (ownerUserId == Guid.Empty) throw new ArgumentException("OwnerUserId must be null or a real user id.", nameof(ownerUserId));

        // ADR-066 §4: enforced at the boundary that creates the row, not only at the endpoint that
        // drives it — so an unsafe resource is never persisted, whatever path produces one.
        if (agentKey is not null)
        {
            // Compliance runs on the raw arguments, before the clean-up below, so an owner on a
            // pooled account is rejected rather than silently dropped.
            var complianceProblem = DescribeProviderComplianceProblem(agentKey, accessMode, ownerUserId, isPooledServiceAccount);
            if (complianceProblem is not null) throw new ArgumentException(complianceProblem);

            // Left unset: other subscription providers here are shared machine accounts, so attaching
            // an owner would be inert data rather than a restriction.
            if (accessMode != AgentAccessMode.Subscription || !RequiresOwner(agentKey)) ownerUserId = null;

            // A pooled service account does not apply outside Subscription.
            if (accessMode != AgentAccessMode.Subscription) isPooledServiceAccount = false;
        }

        // Display name is required, trimmed, and at most 200 characters after trimming, so "  x  "
        // is stored as "x".
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        var normalizedDisplayName = displayName.Trim();
        if (normalizedDisplayName.Length > MaxDisplayNameLength)
            throw new ArgumentException($"DisplayName must be at most {MaxDisplayNameLength} characters.", nameof(displayName));

        return new AgentResource
        {
            OrganizationId = organizationId,
            AgentId = agentId,
            DisplayName = normalizedDisplayName,
            AccessMode = accessMode,
            Description = NormalizeOptionalText(description, MaxDescriptionLength, nameof(description)),
            CredentialReferenceId = NormalizeCredentialReference(credentialReferenceId),
            Model = NormalizeOptionalText(model, MaxModelLength, nameof(model)),
            ExecutionMode = ValidateOptionalExecutionMode(executionMode, nameof(executionMode)),
            ReasoningEffort = NormalizeOptionalText(reasoningEffort, MaxReasoningEffortLength, nameof(reasoningEffort)),
            OwnerUserId = ownerUserId,
            IsPooledServiceAccount = isPooledServiceAccount,
        };
    }

    /// <summary>
    /// Creates a resource with a caller-assigned id, such as one rebuilt from a claim.
    /// </summary>
    public static AgentResource Register(
        Guid id,
        Guid organizationId,
        Guid agentId,
        string displayName,
        AgentAccessMode accessMode,
        string? model = null,
        AgentExecutionMode? executionMode = null,
        string? reasoningEffort = null,
        string? credentialReferenceId = null)
    {
        if (id == Guid.Empty) throw new ArgumentException("AgentResource id is required.", nameof(id));

        var resource = Create(organizationId, agentId, displayName, accessMode, credentialReferenceId, model: model, executionMode: executionMode, reasoningEffort: reasoningEffort);
        resource.Id = id;
        return resource;
    }

    /// <summary>
    /// Set or clear the explicit model and execution mode for this resource. Empty/whitespace model
    /// clears the model (falls back to global/catalog defaults). Validates ExecutionMode.
    /// </summary>
    public void UpdateExecutionSettings(string? model, AgentExecutionMode? executionMode, string? reasoningEffort)
    {
        // All three values are validated before any is assigned, so a throw leaves the resource
        // unchanged.
        var normalizedModel = NormalizeOptionalText(model, MaxModelLength, nameof(model));
        var normalizedMode = ValidateOptionalExecutionMode(executionMode, nameof(executionMode));
        var normalizedEffort = NormalizeOptionalText(reasoningEffort, MaxReasoningEffortLength, nameof(reasoningEffort));
        Model = normalizedModel;
        ExecutionMode = normalizedMode;
        ReasoningEffort = normalizedEffort;
    }

    /// <summary>
    /// Replace the credential-reference id, reporting an empty or over-long value as a validation
    /// failure instead of throwing.
    /// </summary>
    public Result UpdateCredentialReference(string credentialReferenceId)
    {
        // Unlike AssignCredentialReference, this reports bad input as a Result and never throws;
        // null also yields the validation failure.
        if (string.IsNullOrWhiteSpace(credentialReferenceId))
            return Result.Failure(DomainError.Validation("CredentialReferenceId is required."));

        var normalized = credentialReferenceId.Trim();
        if (normalized.Length > MaxCredentialReferenceIdLength)
            return Result.Failure(DomainError.Validation($"CredentialReferenceId must be at most {MaxCredentialReferenceIdLength} characters."));

        CredentialReferenceId = normalized;
        return Result.Success();
    }

    /// <summary>The credential-reference id, if this resource's secret is platform-managed (ADR-057/058/059).</summary>
    public void AssignCredentialReference(string credentialReferenceId)
        => CredentialReferenceId = NormalizeCredentialReference(credentialReferenceId) is { } normalized
            ? normalized
            : throw new ArgumentException("CredentialReferenceId is required.", nameof(credentialReferenceId));

    /// <summary>
    /// Clear the credential-reference id (ADR-057/058/059 — prerequisite for secret rotation).
    /// Restores the earlier null state so the workspace provisioner's legacy inline-secret branch
    /// can re-engage. Callers must verify no CredentialRotation for this reference id is incomplete
    /// before calling — clearing it while platform-managed material is still present would strand
    /// the pooled host install on stale content.
    /// </summary>
    public void ClearCredentialReference() => CredentialReferenceId = null;

    /// <summary>
    /// Disable and Enable are idempotent and carry no other state.
    /// </summary>
    public void Disable() => IsEnabled = false;

    public void Enable() => IsEnabled = true;

    /// <summary>
    /// Control-plane rate-limit envelope for this resource: the resource is de-prioritized (not offline,
    /// not disabled) while <see cref="RateLimitedUntil"/> is in the future. Circuit is control-plane state,
    /// distinct from ResourceAllocation (ADR-039 resource-generic).
    /// </summary>
    public DateTimeOffset? RateLimitedUntil { get; private set; }

    /// <summary>
    /// Mark this resource rate-limited until <paramref name="until"/> (UTC, future). Envelope semantics:
    /// the resulting <see cref="RateLimitedUntil"/> never moves earlier than the current value — a second,
    /// shorter hit cannot cut an already-active window short. Clearing is passage of time only.
    /// </summary>
    public void MarkRateLimited(DateTimeOffset until)
    {
        // Keeps the later deadline: with a window until 10:05, a second hit until 10:02 leaves
        // 10:05, while one until 10:10 extends it.
        if (RateLimitedUntil is not { } current || until > current)
        {
            RateLimitedUntil = until;
        }
    }
    private static AgentExecutionMode? ValidateOptionalExecutionMode(AgentExecutionMode? executionMode, string paramName)
    {
        // A null mode passes through unchanged and means no explicit mode.
        if (executionMode is not { } m) return executionMode;
        return Enum.IsDefined(m)
            ? m
            : throw new ArgumentOutOfRangeException(paramName, executionMode, "ExecutionMode is invalid.");
    }

    /// <summary>
    /// Pins this resource to one <c>ExecutionNode</c> (ADR-048 §3) — or clears the pin when null
    /// (the default "any matching node" routing). Validation that the node actually exists is the caller's
    /// job (the admin endpoint looks it up first); this entity method only enforces the local invariant
    /// that a non-null id is never <see cref="Guid.Empty"/>.
    /// </summary>
    public void AssignExecutionNode(Guid? executionNodeId)
    {
        // Null clears the pin; only Guid.Empty is refused.
        if (executionNodeId is { } id && id == Guid.Empty)
            throw new ArgumentException("ExecutionNodeId must be null or a real node id.", nameof(executionNodeId));

        ExecutionNodeId = executionNodeId;
    }

    /// <summary>
    /// Attribute, or clear, this resource's owner after creation — the counterpart of <c>Create</c>'s
    /// <c>ownerUserId</c> argument. Re-checks ADR-066 §4's predicate against this resource's access
    /// mode and pooled flag, and refuses an owner on a resource whose agent reads none.
    /// </summary>
    public Result AssignOwner(Guid? ownerUserId, string agentKey)
    {
        // As in Create, Guid.Empty is refused; null clears the owner.
        if (ownerUserId == Guid.Empty)
            return Result.Failure(DomainError.Validation("OwnerUserId must be null or a real user id."));

        var complianceProblem = DescribeProviderComplianceProblem(agentKey, AccessMode, ownerUserId, IsPooledServiceAccount);
        if (complianceProblem is not null)
            return Result.Failure(DomainError.Validation(complianceProblem));

        // When the agent key and access mode read no owner, only a null owner is accepted, and it
        // clears any stored value.
        if (!RequiresOwnerAttestation(agentKey, AccessMode))
        {
            if (ownerUserId is not null)
                return Result.Failure(DomainError.Validation(
                    $"A '{agentKey}' {AccessMode} resource carries no owner: ADR-066 §2 does not read the field for it, so setting one would be inert data rather than a restriction."));

            OwnerUserId = null;
            return Result.Success();
        }

        // Reached only for Subscription rows of owner-attested agents. Null is allowed here only
        // when the pooled flag is set, because the compliance check above refuses it otherwise.
        OwnerUserId = ownerUserId;
        return Result.Success();
    }

    /// <summary>
    /// Null, empty and whitespace all become null, and length is checked after trimming; for
    /// example, a 101-character model with a trailing space is stored as 100 characters.
    /// </summary>
    private static string? NormalizeOptionalText(string? value, int maxLength, string paramName)
    {
        if (value is null) return null;
        if (string.IsNullOrWhiteSpace(value)) return null;
        var normalized = value.Trim();
        if (normalized.Length > maxLength)
            throw new ArgumentException($"Value must be at most {maxLength} characters.", paramName);
        return normalized;
    }

    /// <summary>
    /// Unlike optional text, whitespace is refused here rather than treated as unset; only a true
    /// null means "no reference".
    /// </summary>
    private static string? NormalizeCredentialReference(string? credentialReferenceId)
    {
        if (credentialReferenceId is null) return null;
        if (string.IsNullOrWhiteSpace(credentialReferenceId))
            throw new ArgumentException("CredentialReferenceId must be null or a non-empty opaque reference.", nameof(credentialReferenceId));
        var normalized = credentialReferenceId.Trim();
        if (normalized.Length > MaxCredentialReferenceIdLength)
            throw new ArgumentException($"CredentialReferenceId must be at most {MaxCredentialReferenceIdLength} characters.", nameof(credentialReferenceId));
        return normalized;
    }
}
