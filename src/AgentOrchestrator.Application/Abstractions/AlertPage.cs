/*
 * Carries one page of alerts together with a separate total count.
 */
using AgentOrchestrator.Domain.Alerts;

namespace AgentOrchestrator.Application.Abstractions;

public sealed record AlertPage(
    IReadOnlyList<Alert> Items,
    int TotalCount);
