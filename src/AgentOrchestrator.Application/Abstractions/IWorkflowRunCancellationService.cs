using AgentOrchestrator.Domain.Common;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// User-facing run cancellation (<c>docs/03</c> "User-facing run
/// cancellation", <c>docs/07</c> API Design — Cancellation).
/// <c>CancelRunAsync</c> cancels a run; <c>ReattemptPendingSignalsAsync</c>
/// re-attempts pending deliveries in batches of up to <c>batchSize</c> and
/// returns how many were processed.
/// </summary>
public interface IWorkflowRunCancellationService
{
    /// <summary>
    /// Failure comes back as a Result rather than an exception.
    /// </summary>
    Task<Result> CancelRunAsync(
        Guid workflowRunId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Meant to be called repeatedly by a background loop; a return of zero means nothing was
    /// pending.
    /// </summary>
    Task<int> ReattemptPendingSignalsAsync(
        int batchSize, CancellationToken cancellationToken = default);
}
