using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Coordination;
using AgentOrchestrator.ExecutionPlane.Scheduling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Tests.ExecutionPlane.Infrastructure;

public class ExecutionSchedulerTests
{
    private sealed class Claims : IExecutionClaimService
    {
        public List<int> Requests { get; } = [];

        public Task<IReadOnlyList<Guid>> ClaimNextPendingBatchAsync(int maxCount, CancellationToken cancellationToken = default)
        {
            Requests.Add(maxCount);
            return Task.FromResult<IReadOnlyList<Guid>>(Enumerable.Range(0, maxCount).Select(_ => Guid.NewGuid()).ToArray());
        }
    }

    private sealed class BlockingCoordinator : IExecutionCoordinator
    {
        public List<TaskCompletionSource> Running { get; } = [];

        public async Task<Result<AgentResult>> CoordinateAsync(ExecutionCoordinationRequest request, CancellationToken cancellationToken = default)
        {
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Running) Running.Add(gate);
            await gate.Task;
            return Result.Success(AgentResult.Success());
        }
    }

    private static (ExecutionSchedulerHostedService, Claims, BlockingCoordinator) Create(int max)
    {
        var claims = new Claims();
        var coordinator = new BlockingCoordinator();
        var provider = new ServiceCollection()
            .AddSingleton<IExecutionClaimService>(claims)
            .AddSingleton<IExecutionCoordinator>(coordinator)
            .BuildServiceProvider();
        var scheduler = new ExecutionSchedulerHostedService(
            provider.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new ExecutionSchedulerOptions { MaxConcurrentExecutions = max }),
            Options.Create(new ExecutionTimeoutOptions()),
            NullLogger<ExecutionSchedulerHostedService>.Instance);
        return (scheduler, claims, coordinator);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task Claims_only_free_slots_and_idles_again_when_runs_finish()
    {
        var (scheduler, claims, coordinator) = Create(max: 2);
        Assert.True(scheduler.IsIdle);

        await scheduler.RunTickAsync(CancellationToken.None);
        await WaitUntil(() => coordinator.Running.Count == 2);
        Assert.False(scheduler.IsIdle);

        await scheduler.RunTickAsync(CancellationToken.None);
        Assert.Equal([2], claims.Requests);

        // One run ends: the following ticks claim exactly the one freed slot.
        coordinator.Running[0].SetResult();
        for (var i = 0; i < 200 && claims.Requests.Count < 2; i++)
        {
            await Task.Delay(10);
            await scheduler.RunTickAsync(CancellationToken.None);
        }
        Assert.Equal([2, 1], claims.Requests);

        lock (coordinator.Running) coordinator.Running.ForEach(g => g.TrySetResult());
        await WaitUntil(() => scheduler.IsIdle);
    }

    [Fact]
    public async Task Suspended_claiming_touches_no_store_until_every_holder_disposes()
    {
        var (scheduler, claims, _) = Create(max: 1);
        var first = scheduler.SuspendClaiming();
        var second = scheduler.SuspendClaiming();

        await scheduler.RunTickAsync(CancellationToken.None);
        first.Dispose();
        first.Dispose();
        await scheduler.RunTickAsync(CancellationToken.None);
        Assert.Empty(claims.Requests);

        second.Dispose();
        await scheduler.RunTickAsync(CancellationToken.None);
        Assert.Equal([1], claims.Requests);
    }
}
