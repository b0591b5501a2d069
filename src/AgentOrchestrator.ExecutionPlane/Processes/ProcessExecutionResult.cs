namespace AgentOrchestrator.ExecutionPlane.Processes;

using System;

/// <summary>
/// Final outcome of <see cref="IProcessExecutor.ExecuteAsync" /> when the process reached a terminal state.
/// </summary>
/// <param name="Completion">How the process terminated.</param>
/// <param name="ExitCode">Exit code when <see cref="ProcessCompletionKind.Exited" />; otherwise <see langword="null" />.</param>
/// <param name="StartTime">UTC time when the process was started.</param>
/// <param name="EndTime">UTC time when completion was observed.</param>
/// <param name="ErrorMessage">Non-null when start failed or completion faulted.</param>
public sealed record ProcessExecutionResult(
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

    public int StdoutCharCount { get; init; }

    public int StderrCharCount { get; init; }

    public string? StderrTail { get; init; }

    /// <summary>
    /// Copies every field one to one, so the result always matches the last notification built,
    /// including a folded OnCompletedAsync failure.
    /// </summary>
    public static ProcessExecutionResult FromNotification(ProcessCompletedNotification notification)
    {
        return new ProcessExecutionResult(
            notification.Completion,
            notification.ExitCode,
            notification.StartTime,
            notification.EndTime,
            notification.ErrorMessage);
    }
}
