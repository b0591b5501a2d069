namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>Receives the start, the output chunks and the completion of one process run.</summary>
public interface IProcessObserver
{
    Task OnStartedAsync(ProcessStartedNotification notification, CancellationToken cancellationToken = default);

    Task OnStdoutAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default);

    Task OnStderrAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default);

    Task OnCompletedAsync(ProcessCompletedNotification notification, CancellationToken cancellationToken = default);
}
