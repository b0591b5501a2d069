using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Notices that a node has been silent for long enough to count as dormant, and honours a
/// snooze that suppresses that status until it lapses.
/// </summary>
public static class NodeDormancy
{
    /// <summary>How long a node may stay silent before it counts as dormant.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>The instant until which a silent node's dormancy is snoozed, or null when it is
    /// not silent past the window or has no snooze still running.</summary>
    public static DateTimeOffset? ActiveSnoozeUntil(ExecutionNode node, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A snooze counts only while it is later than now; one ending exactly at now has lapsed.
        return IsSilentPastWindow(node, now) && node.DormancySnoozedUntil is { } until && until > now
            ? until
            : null;
    }

    /// <summary>True when a node is silent past the window and not snoozed right now.</summary>
    public static bool IsDormant(ExecutionNode node, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Once a snooze lapses, the node reads as dormant again without any other change.
        return IsSilentPastWindow(node, now) && ActiveSnoozeUntil(node, now) is null;
    }

    /// <summary>
    /// A node with no LastSeenAt is never silent past the window, so it is never dormant. Silence
    /// must strictly exceed seven days; exactly seven days still counts as active.
    /// </summary>
    private static bool IsSilentPastWindow(ExecutionNode node, DateTimeOffset now) =>
        node.LastSeenAt is { } seen && now - seen > Window;
}
