namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// No-op observer for callers that only need <see cref="ProcessExecutionResult" />.
/// </summary>
public sealed class NullProcessObserver : IProcessObserver
{
    /// <summary>Shared stateless instance.</summary>
    public static NullProcessObserver Instance { get; } = new();

    /// <inheritdoc />
    public Task OnStartedAsync(ProcessStartedNotification notification, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task OnStdoutAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task OnStderrAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task OnCompletedAsync(ProcessCompletedNotification notification, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
