using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface IUnitOfWork
{
    /// <summary>
    /// Returns the count of written entries.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Commits API-facing authoring writes and supplies the result type required by the write-boundary guard.
    /// Persistence implementations may refine this contract with an atomic typed response.
    /// </summary>
    public async Task<Result<int>> SaveAuthoringChangesAsync(CancellationToken cancellationToken = default) =>
        Result.Success(await SaveChangesAsync(cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Default commits through SaveChangesAsync and always wraps the saved count in a success
    /// result; implementations may override it.
    /// </summary>
    public async Task<Result<int>> SaveTemplateAuthoringChangesAsync(CancellationToken cancellationToken = default) =>
        Result.Success(await SaveChangesAsync(cancellationToken).ConfigureAwait(false));
}
