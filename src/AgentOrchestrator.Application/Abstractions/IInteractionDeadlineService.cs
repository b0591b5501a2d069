namespace AgentOrchestrator.Application.Abstractions;

public interface IInteractionDeadlineService
{
    // Scans across all organizations; registered as the unscoped variant so
    // organization-scoped-only registrations can never fail to activate it.
    Task<int> ExpireOverdueBatchAsync(
        int maxCount,
        CancellationToken cancellationToken = default);
}
