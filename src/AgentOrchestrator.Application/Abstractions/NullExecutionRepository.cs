/*
 * Holds no executions: adding one validates and discards it, lookups find nothing, and a
 * cancel-if-pending attempt reports false for any id. Each method throws synchronously if its
 * token is already cancelled.
 */
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Placeholder repository until persistence is wired.
/// </summary>
public sealed class NullExecutionRepository : IExecutionRepository
{
    public Task<Execution?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<Execution?>(null);
    }

    public Task AddAsync(Execution execution, CancellationToken cancellationToken = default)
    {
        // A null execution is rejected, before the cancellation check, even though nothing is
        // stored.
        ArgumentNullException.ThrowIfNull(execution);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task<bool> TryCancelIfPendingAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(false);
    }
}
