using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane.Coordination;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AgentOrchestrator.Application.Observability;

namespace AgentOrchestrator.ExecutionPlane.Scheduling;

/// <summary>
/// Autonomous dispatcher: on every configured tick claims pending Executions (bounded by
/// <see cref="ExecutionSchedulerOptions.MaxConcurrentExecutions"/>) and hands each claimed Execution
/// to the existing <see cref="IExecutionCoordinator"/> pipeline. Holds no execution state of its own;
/// a claimed Execution is always resolved through the stored domain model.
/// </summary>
public sealed partial class ExecutionSchedulerHostedService : BackgroundService, IExecutionIdleSignal
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ExecutionSchedulerHostedService> _logger;
    private readonly ExecutionSchedulerOptions _options;
    private readonly ExecutionTimeoutOptions _timeoutOptions;
    private readonly SemaphoreSlim _concurrencyGate;
    /// <summary>
    /// Count of outstanding suspensions. Claiming is blocked while it is greater than zero.
    /// </summary>
    private int _claimingSuspended;

    /// <summary>
    /// Claim ticks currently running. Read by <see cref="IsIdle"/>; incremented only inside
    /// <see cref="RunTickAsync"/>.
    /// </summary>
    private int _ticksClaiming;

    public ExecutionSchedulerHostedService(
        IServiceScopeFactory scopeFactory,
        IOptions<ExecutionSchedulerOptions> options,
        IOptions<ExecutionTimeoutOptions> timeoutOptions,
        ILogger<ExecutionSchedulerHostedService> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = ValidateOptions(options);
        _timeoutOptions = ValidateTimeoutOptions(timeoutOptions);

        // Copies MaxConcurrentExecutions rather than tracking IOptionsMonitor: options are immutable
        // after startup by contract; a running tick must never observe a mutating concurrency bound.
        _concurrencyGate = CreateConcurrencyGate(options);
    }

    /// <summary>
    /// True while no claimed Execution is being coordinated. Concurrency-bound slot availability cannot be
    /// used for this: every dispatched Execution holds a permit across its entire coordination, so it is 0
    /// whenever one is running.
    /// </summary>
    public bool IsIdle =>
        _concurrencyGate.CurrentCount == _options.MaxConcurrentExecutions
        && Volatile.Read(ref _ticksClaiming) == 0;

    /// <summary>
    /// Blocks new claims until disposed; in-flight claims complete first and dispatched Executions keep
    /// coordinating. Holders must never await their own <see cref="IsIdle"/> (it stays false until they dispose).
    /// </summary>
    public IDisposable SuspendClaiming()
    {
        // A counter rather than a flag, so with two holders claiming resumes only after both have
        // disposed.
        Interlocked.Increment(ref _claimingSuspended);
        return new ClaimSuspension(this);
    }

    private sealed class ClaimSuspension(ExecutionSchedulerHostedService owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: disposing the same suspension twice lowers the
            // counter only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref owner._claimingSuspended);
        }
    }

    private static SemaphoreSlim CreateConcurrencyGate(IOptions<ExecutionSchedulerOptions> options)
    {
        // Validates again so the gate size comes from the same checked value as _options.
        var maxConcurrent = ValidateOptions(options).MaxConcurrentExecutions;

        // Initial count equals the maximum, so CurrentCount == max means no permit is held. For
        // example, with max 4 and 1 running, CurrentCount is 3 and the next tick asks for at most
        // 3.
        return new SemaphoreSlim(maxConcurrent, maxConcurrent);
    }

    private static ExecutionSchedulerOptions ValidateOptions(IOptions<ExecutionSchedulerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A null Value falls back to default options, which are still validated.
        var value = options.Value ?? new ExecutionSchedulerOptions();
        value.Validate();
        return value;
    }

    private static ExecutionTimeoutOptions ValidateTimeoutOptions(IOptions<ExecutionTimeoutOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var value = options.Value ?? new ExecutionTimeoutOptions();
        value.Validate();
        return value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When disabled, no tick ever runs, no permit is taken and IsIdle stays true.
        if (!_options.Enabled)
        {
            LogDisabled(_logger);
            return;
        }

        LogPolling(_logger, _options.Interval, _options.MaxConcurrentExecutions);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Interval is the settle between (not within) ticks: each tick fully drains its claim
            // batch before the next one waits.
            try
            {
                await Task.Delay(_options.Interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Host shutdown: leave the loop cleanly. Detached Execution coordination is
                // deliberately not awaited by the host.
                return;
            }

            // Catches a stop request that arrives just as the delay completes normally, so no tick
            // starts after shutdown has begun.
            if (stoppingToken.IsCancellationRequested)
                return;

            await RunTickAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Internal seam used by tests to drive a single iteration deterministically.
    /// </summary>
    internal async Task RunTickAsync(CancellationToken stoppingToken)
    {
        // Raised before the suspension check and before any store call, so IsIdle is false for the
        // whole window in which ids are claimed but not yet holding permits.
        Interlocked.Increment(ref _ticksClaiming);
        try
        {
            // Checked before the capacity gate: no new claim is drawn from the store once deactivation
            // has begun. Those Executions stay Pending for the next activation.
            if (Volatile.Read(ref _claimingSuspended) > 0)
                return;

            // Only claim what there is room to coordinate now, so MaxConcurrentExecutions is a real
            // bound rather than a dispatch-and-queue limit. Never block waiting for a permit on a tick:
            // the next tick simply retries once running Executions release theirs, and claiming exactly
            // the free permit count leaves the batch free of self-deadlock.
            var free = _concurrencyGate.CurrentCount;
            // With no free permit the store is not touched at all on this tick.
            if (free <= 0)
                return;

            IReadOnlyList<Guid> claimed;
            try
            {
                // The claim scope is disposed before dispatch. Each Execution resolves its
                // coordinator from its own scope in DispatchAsync.
                await using var scope = _scopeFactory.CreateAsyncScope();
                var claimService = scope.ServiceProvider.GetRequiredService<IExecutionClaimService>();
                claimed = await claimService.ClaimNextPendingBatchAsync(free, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Claim-step failures log and keep the loop alive, exactly like coordinator failures.
                LogClaimFailed(_logger, exception);
                return;
            }

            // An empty batch dispatches nothing and takes no permits.
            foreach (var executionId in claimed)
            {
                // Cannot be contended (free was read above), but stays a real WaitAsync: no path here may
                // ever block on the gate synchronously.
                await _concurrencyGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);

                // Detached dispatch: a tick drains the whole batch promptly; coordination outcome is
                // observable through Execution state and metrics.
                _ = DispatchAsync(executionId);
            }
        }
        finally
        {
            // In finally so every early return and every caught failure still lowers the count.
            Interlocked.Decrement(ref _ticksClaiming);
        }
    }

    /// <summary>
    /// Catches everything, so the discarded task never ends faulted.
    /// </summary>
    private async Task DispatchAsync(Guid executionId)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var coordinator = scope.ServiceProvider.GetRequiredService<IExecutionCoordinator>();

            // Coordination gets no host token, so it is not cut short by shutdown. The configured
            // Deadline is what bounds it.
            var result = await coordinator.CoordinateAsync(
                new ExecutionCoordinationRequest(executionId, _timeoutOptions.Deadline),
                CancellationToken.None).ConfigureAwait(false);

            // A failure result is only logged. The dispatch-failure metric counts only thrown
            // exceptions.
            if (result.IsFailure)
            {
                LogCoordinationFailed(_logger, executionId, result.Error.Code, result.Error.Message);
            }
        }
        catch (Exception exception)
        {
            // Observability only: the loop just logs and keeps ticking.
            AgentOrchestratorMetrics.SchedulerDispatchFailures.Add(1);
            LogDispatchThrew(_logger, executionId, exception);
        }
        finally
        {
            // Runs on every path, including a throw from scope creation, so each permit taken by
            // the tick is returned exactly once. Without it CurrentCount would never climb back to
            // MaxConcurrentExecutions and IsIdle would stay false for good.
            _concurrencyGate.Release();
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Execution scheduler is disabled; no ticks will run.")]
    private static partial void LogDisabled(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Execution scheduler is polling for executions every {Interval}, running at most {MaxConcurrentExecutions} at a time.")]
    private static partial void LogPolling(ILogger logger, TimeSpan interval, int maxConcurrentExecutions);

    [LoggerMessage(Level = LogLevel.Error, Message = "Execution scheduler claim failed.")]
    private static partial void LogClaimFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Scheduled Execution {ExecutionId} did not succeed: {ErrorCode} — {ErrorMessage}")]
    private static partial void LogCoordinationFailed(ILogger logger, Guid executionId, string errorCode, string errorMessage);

    [LoggerMessage(Level = LogLevel.Error, Message = "Dispatching scheduled Execution {ExecutionId} threw.")]
    private static partial void LogDispatchThrew(ILogger logger, Guid executionId, Exception exception);
}
