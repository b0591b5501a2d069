using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.Alerts;

/// <summary>
/// Summary response containing the count of unacknowledged alerts and recent alerts.
/// </summary>
/// <param name="UnacknowledgedCount">Number of alerts awaiting acknowledgment.</param>
/// <param name="Recent">Most recent alerts.</param>
public sealed record AlertSummaryResponse(
    int UnacknowledgedCount,
    IReadOnlyList<AlertResponse> Recent);
