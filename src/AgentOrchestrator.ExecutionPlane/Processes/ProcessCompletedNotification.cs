namespace AgentOrchestrator.ExecutionPlane.Processes;

using System;

/// <summary>
/// Raised when a process terminates (exit, cancel, timeout, or start failure).
/// </summary>
/// <param name="Completion">How the process terminated.</param>
/// <param name="ExitCode">Exit code when <see cref="ProcessCompletionKind.Exited" />; otherwise <see langword="null" />.</param>
/// <param name="StartTime">UTC time when the process was started.</param>
/// <param name="EndTime">UTC time when completion was observed.</param>
/// <param name="ErrorMessage">Non-null when start failed or completion faulted.</param>
public sealed record ProcessCompletedNotification(
    ProcessCompletionKind Completion,
    int? ExitCode,
    DateTimeOffset StartTime,
    DateTimeOffset EndTime,
    string? ErrorMessage = null)
{
    /// <summary>Elapsed time between start and completion.</summary>
    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>
    /// <see langword="true" /> when the process exited normally with exit code zero.
    /// </summary>
    public bool Succeeded => Completion == ProcessCompletionKind.Exited && ExitCode == 0;
}
