namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>Runs a process with plain output callbacks instead of an <see cref="IProcessObserver"/>.</summary>
public static class ProcessExecutorExtensions
{
    /// <summary>
    /// Only the two output streams reach the caller; start and completion notifications are
    /// discarded, so the outcome comes solely from the returned result.
    /// </summary>
    public static Task<ProcessExecutionResult> RunAsync(
        this IProcessExecutor executor,
        ProcessDefinition definition,
        Func<ProcessOutputChunk, CancellationToken, Task> onStdoutAsync,
        Func<ProcessOutputChunk, CancellationToken, Task> onStderrAsync,
        CancellationToken cancellationToken = default) =>
        executor.ExecuteAsync(definition, new DelegateObserver(onStdoutAsync, onStderrAsync), cancellationToken);

    private sealed class DelegateObserver(
        Func<ProcessOutputChunk, CancellationToken, Task> onStdoutAsync,
        Func<ProcessOutputChunk, CancellationToken, Task> onStderrAsync) : IProcessObserver
    {
        /// <summary>
        /// Start is ignored here, since the callbacks only take output chunks.
        /// </summary>
        public Task OnStartedAsync(ProcessStartedNotification notification, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public Task OnStdoutAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default) =>
            onStdoutAsync(chunk, cancellationToken);

        public Task OnStderrAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default) =>
            onStderrAsync(chunk, cancellationToken);

        public Task OnCompletedAsync(ProcessCompletedNotification notification, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }
}
