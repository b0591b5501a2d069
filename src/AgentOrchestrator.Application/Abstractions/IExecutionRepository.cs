using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Domain-facing persistence port for the execution aggregate. No EF entities,
/// DbContext, or transaction handles cross this boundary; callers own unit of
/// work semantics through IUnitOfWork. Queries never throw for not-found — they
/// return null (see GetByIdAsync).
/// </summary>
public interface IExecutionRepository
{
    /// <returns>The execution, or <c>null</c> when no row has the id. Never throws.</returns>
    Task<Execution?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages a new execution; persistence follows the caller's unit of work.
    /// </summary>
    Task AddAsync(Execution execution, CancellationToken cancellationToken = default);

    /// <summary>Bounded single-row compensation used when a run has exhausted its reliability budget.</summary>
    Task<bool> TryCancelIfPendingAsync(Guid id, CancellationToken cancellationToken = default);
}
