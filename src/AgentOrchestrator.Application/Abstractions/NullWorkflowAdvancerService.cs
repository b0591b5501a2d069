namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Used when the host runs no workflow advancer: nothing is ever advanced.
/// </summary>
public sealed class NullWorkflowAdvancerService : IWorkflowAdvancerService
{
    public Task<int> AdvanceNextBatchAsync(int maxCount, CancellationToken cancellationToken = default)
        => Task.FromResult(0);
}
