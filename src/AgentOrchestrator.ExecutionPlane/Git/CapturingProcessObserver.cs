/*
 * Accumulates everything a process writes to stdout and stderr into two separate in-memory
 * buffers, appending each chunk in the order it is delivered. Start and completion notifications
 * are ignored.
 */
namespace AgentOrchestrator.ExecutionPlane.Git;

using System.Text;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Aggregates process stdout/stderr for Git commands that must capture full textual output.
/// </summary>
internal sealed class CapturingProcessObserver : IProcessObserver
{
    private readonly StringBuilder _stdout = new();
    private readonly StringBuilder _stderr = new();

    /// <summary>
    /// Each read builds a new string from everything appended so far, so read it once the run has
    /// finished to get the full output.
    /// </summary>
    public string Stdout => _stdout.ToString();

    public string Stderr => _stderr.ToString();

    public Task OnStartedAsync(ProcessStartedNotification notification, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task OnStdoutAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default)
    {
        _stdout.Append(chunk.Text);
        return Task.CompletedTask;
    }

    public Task OnStderrAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken = default)
    {
        _stderr.Append(chunk.Text);
        return Task.CompletedTask;
    }

    public Task OnCompletedAsync(
        ProcessCompletedNotification notification,
        CancellationToken cancellationToken = default) => Task.CompletedTask;
}
