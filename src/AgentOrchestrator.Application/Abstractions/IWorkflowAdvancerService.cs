using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Convergence backstop that advances actionable workflow runs
/// (<c>docs/03</c> "Fan-Out and Suspended Resumption").
/// </summary>
public interface IWorkflowAdvancerService
{
    /// <summary>
    /// Advances up to <paramref name="maxCount"/> candidates and returns how
    /// many advanced.
    /// </summary>
    Task<int> AdvanceNextBatchAsync(int maxCount, CancellationToken cancellationToken = default);
}
