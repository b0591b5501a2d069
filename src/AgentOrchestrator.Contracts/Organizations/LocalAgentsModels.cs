/*
 * Immutable response shapes for local agent status: a poll-level record wraps an array of per-node
 * records, and a separate record returns when a dormancy snooze ends.
 */
using System;
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.Organizations;

public sealed record LocalAgentStatusResponse(
    DateTimeOffset? LastPolledAt,
    DateTimeOffset ObservedAt,
    LocalAgentNodeStatusResponse[] Nodes,
    string? LatestAgentVersion = null);

/// <summary>
/// The trailing parameters have defaults, so callers may leave out the auth kinds, dormancy,
/// session and version fields.
/// </summary>
public sealed record LocalAgentNodeStatusResponse(
    Guid NodeId,
    string Name,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? CapabilitiesReportedAt,
    string[] ReportedAgentKeys,
    Dictionary<string, string>? ReportedAgentAuthKinds = null,
    bool IsDormant = false,
    DateTimeOffset? DormancySnoozedUntil = null,
    bool SessionRestricted = false,
    bool SessionOwnerResolved = false,
    Guid? SessionOwnerUserId = null,
    string? ReportedAgentVersion = null);

public sealed record SnoozeNodeDormancyResponse(DateTimeOffset SnoozedUntil);
