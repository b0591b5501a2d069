using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Executions;

public sealed class ExecutionNode : Entity
{
    public const int MaxNameLength = 200;

    /// <summary>
    /// Set by ReportCapabilities; a node that has never reported holds no list here.
    /// </summary>
    private List<string> _reportedAgentKeys = null!;
    private Dictionary<string, string>? _reportedAgentAuthKinds;
    private ExecutionNode()
    {
    }

    public Guid OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public ExecutionNodeKind Kind { get; private set; }
    public ExecutionNodeStatus Status { get; private set; }
    public DateTimeOffset? LastSeenAt { get; private set; }

    /// <summary>
    /// The agent keys this node reported it can run. Set by each
    /// capabilities report.
    /// </summary>
    public IReadOnlyList<string> ReportedAgentKeys => _reportedAgentKeys;

    /// <summary>
    /// The authentication mode the node observed for each reported agent,
    /// keyed by agent key: "Subscription" or "ApiKey".
    /// Null when the latest report carried no valid entries.
    /// </summary>
    public IReadOnlyDictionary<string, string>? ReportedAgentAuthKinds =>
        _reportedAgentAuthKinds;

    public DateTimeOffset? CapabilitiesReportedAt { get; private set; }

    /// <summary>
    /// The node's execution result-protocol version as named by the latest
    /// capabilities report; null when that report named none.
    /// </summary>
    public int? ReportedResultProtocolVersion { get; private set; }

    /// <summary>
    /// Agent keys the node reports explicit paired opt-in for running outside
    /// the conservative compliance defaults. Null until a report includes the list.
    /// </summary>
    public IReadOnlyList<string>? ReportedComplianceOverrides =>
        _reportedComplianceOverrides;

    private List<string>? _reportedComplianceOverrides;

    /// <summary>
    /// The orchestrator binary version the node reports on its capabilities
    /// heartbeat. Null until a report names one; a report without one keeps
    /// the previous value.
    /// </summary>
    public string? ReportedAgentVersion { get; private set; }

    public static ExecutionNode Create(
        Guid organizationId,
        string name,
        ExecutionNodeKind kind)
    {
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        }

        return new ExecutionNode
        {
            OrganizationId = organizationId,
            Name = ValidatedName(name),
            Kind = kind
        };
    }

    /// <summary>
    /// Creates a node with a caller-assigned id.
    /// </summary>
    public static ExecutionNode Register(
        Guid id,
        Guid organizationId,
        string name,
        ExecutionNodeKind kind)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Node id is required.", nameof(id));
        }

        var node = Create(organizationId, name, kind);
        // Set after Create so the name and organization checks still run before the caller's id is
        // applied.
        node.Id = id;
        return node;
    }

    public void Rename(string name)
    {
        Name = ValidatedName(name);
    }

    /// <summary>
    /// The founding owner's normalized email declared for this node; see
    /// <see cref="DeclareSessionOwner"/>.
    /// </summary>
    public string? DeclaredSessionOwnerEmail { get; private set; }

    /// <summary>
    /// The user id resolved for this node's declared founding owner; null when
    /// none is declared or the declaration has not resolved to an account.
    /// </summary>
    public Guid? SessionOwnerUserId { get; private set; }

    /// <summary>
    /// True when this node declares a founding owner at all.
    /// </summary>
    public bool DeclaresSessionOwner => DeclaredSessionOwnerEmail is not null;

    /// <summary>
    /// Records this node's founding owner.
    /// </summary>
    /// <param name="normalizedEmail">
    /// The founding owner's normalized email; null clears any prior
    /// declaration. Throws if a resolved user id is supplied without one.
    /// </param>
    /// <param name="resolvedUserId">
    /// The user id resolved from <paramref name="normalizedEmail"/>; null when
    /// the declared identity has not resolved to an account.
    /// </param>
    public void DeclareSessionOwner(string? normalizedEmail, Guid? resolvedUserId)
    {
        // Passing a null email with a null user id clears the declaration entirely.
        if (normalizedEmail is null && resolvedUserId is not null)
        {
            throw new ArgumentException(
                "A resolved session owner requires a declaration.",
                nameof(resolvedUserId));
        }

        // Guid.Empty is rejected so that a null owner is the only way to say "unresolved".
        if (resolvedUserId == Guid.Empty)
        {
            throw new ArgumentException(
                "SessionOwnerUserId must be null or a real user id.",
                nameof(resolvedUserId));
        }

        DeclaredSessionOwnerEmail = normalizedEmail;
        SessionOwnerUserId = resolvedUserId;
    }

    public Result ReportCapabilities(IEnumerable<string> agentKeys)
    {
        return ReportCapabilities(agentKeys, authKinds: null);
    }

    /// <summary>
    /// Records the node's capabilities heartbeat. <paramref name="authKinds"/>
    /// (optional) maps agent key to the node-observed authentication mode
    /// ("Subscription" or "ApiKey"). Only entries whose key is also in
    /// <paramref name="agentKeys"/> and whose value is one of those modes are
    /// stored — anything else is dropped rather than failing the heartbeat.
    /// </summary>
    public Result ReportCapabilities(
        IEnumerable<string> agentKeys,
        IReadOnlyDictionary<string, string>? authKinds,
        int? resultProtocolVersion = null,
        IReadOnlyList<string>? complianceOverrides = null,
        string? agentVersion = null)
    {
        ArgumentNullException.ThrowIfNull(agentKeys);

        // Ordinal sorted set: duplicate keys collapse and the stored order is deterministic. For
        // example, ["b","a","b"] is stored as ["a","b"].
        var validated = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var key in agentKeys)
        {
            // One bad key rejects the whole report, and nothing is changed.
            if (string.IsNullOrWhiteSpace(key))
            {
                return Result.Failure(DomainError.Validation("Agent keys must be non-empty."));
            }

            var trimmed = key.Trim();
            if (trimmed.Length > MaxAgentKeyLength)
            {
                return Result.Failure(DomainError.Validation(
                    $"Agent keys must be at most {MaxAgentKeyLength} characters."));
            }

            validated.Add(trimmed);
        }

        // Bounds the persisted per-node agent set — a rogue holder cannot bloat
        // the row with thousands of keys; genuine nodes name only their
        // configured agents.
        if (validated.Count > MaxReportedAgentKeys)
        {
            return Result.Failure(DomainError.Validation(
                $"A capability report may name at most {MaxReportedAgentKeys} agents."));
        }

        Dictionary<string, string>? normalizedAuth = null;
        if (authKinds is not null)
        {
            foreach (var (key, kind) in authKinds)
            {
                var trimmedKey = key?.Trim();
                // Lookup is on the trimmed key against validated keys; a later duplicate of the
                // same trimmed key overwrites an earlier one.
                if (trimmedKey is null || !validated.Contains(trimmedKey))
                {
                    continue;
                }

                // Exact, case-sensitive match.
                if (kind is not ("Subscription" or "ApiKey"))
                {
                    continue;
                }

                normalizedAuth ??= new Dictionary<string, string>(StringComparer.Ordinal);
                normalizedAuth[trimmedKey] = kind;
            }
        }

        // Validated after the keys, but all fields are still assigned only after every check
        // passes, so a failed report leaves the node unchanged.
        if (resultProtocolVersion is < 0)
        {
            return Result.Failure(DomainError.Validation(
                "ResultProtocolVersion must not be negative."));
        }

        // Bounded and trimmed only — the version label is advisory status, never
        // a scheduling input, so shape is not validated beyond length.
        string? normalizedVersion = null;
        if (!string.IsNullOrWhiteSpace(agentVersion))
        {
            normalizedVersion = agentVersion.Trim();
            if (normalizedVersion.Length > MaxAgentVersionLength)
            {
                return Result.Failure(DomainError.Validation(
                    $"AgentVersion must be at most {MaxAgentVersionLength} characters."));
            }
        }

        // Strict allowlist: explicit paired opt-in is recognized only for the
        // compliance-risk agent keys. Unknown tokens are ignored so a
        // buggy node cannot accidentally widen the grant scope.
        if (complianceOverrides is not null)
        {
            var overrides = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var key in complianceOverrides)
            {
                var trimmed = key?.Trim();
                if (trimmed is "codex" or "cursor-individual")
                {
                    overrides.Add(trimmed);
                }
            }

            // A non-null list replaces the previous one even if every token was dropped, giving an
            // empty list. A null list keeps the previous value.
            _reportedComplianceOverrides = [.. overrides];
        }

        if (normalizedVersion is not null)
        {
            ReportedAgentVersion = normalizedVersion;
        }

        _reportedAgentKeys = [.. validated];
        // Unlike the overrides and version, the auth kinds are replaced on every report and become
        // null when no valid entry remains.
        _reportedAgentAuthKinds = normalizedAuth;
        // Overwritten to null when a report omits it.
        ReportedResultProtocolVersion = resultProtocolVersion;
        CapabilitiesReportedAt = DateTimeOffset.UtcNow;

        return Result.Success();
    }

    /// <summary>
    /// Only MarkOnline refreshes LastSeenAt; MarkOffline keeps the last time the node was seen.
    /// </summary>
    public void MarkOnline()
    {
        Status = ExecutionNodeStatus.Online;
        LastSeenAt = DateTimeOffset.UtcNow;
    }

    public void MarkOffline()
    {
        Status = ExecutionNodeStatus.Offline;
    }

    public DateTimeOffset? DormancySnoozedUntil { get; private set; }

    public void SnoozeDormancyWarning(DateTimeOffset until)
    {
        // No check that the time is in the future; a past time effectively ends the snooze.
        DormancySnoozedUntil = until;
    }

    private static string ValidatedName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var trimmed = name.Trim();

        if (trimmed.Length > MaxNameLength)
        {
            throw new ArgumentException($"Name must be at most {MaxNameLength} characters.", nameof(name));
        }

        return trimmed;
    }

    public const int CurrentResultProtocolVersion = 1;
    public const int MaxAgentVersionLength = 200;
    public const int MaxReportedAgentKeys = 32;
    public const int MaxAgentKeyLength = 100;
}

/// <summary>
/// Explicit values; append new kinds rather than renumber.
/// </summary>
public enum ExecutionNodeKind
{
    LocalDeveloper = 0,
    CompanyVm = 1,
    CloudWorker = 2,
}

/// <summary>
/// Explicit values; append new statuses rather than renumber.
/// </summary>
public enum ExecutionNodeStatus
{
    Offline = 0,
    Online = 1,
    Busy = 2,
    Draining = 3,
}
