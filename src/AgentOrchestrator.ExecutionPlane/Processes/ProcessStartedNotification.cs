namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Emitted once, right after a process has actually started — a distinct signal from any
/// <see cref="ProcessOutputChunk"/>.
/// </summary>
/// <remarks>
/// <see cref="ProcessId"/> and <see cref="Executable"/> are best-effort: a concrete runner reads them
/// from its native <c>Process</c> handle where that is supported, and may be <see langword="null"/> (or
/// reflect a redirected/wrapped command, e.g. <c>cmd.exe</c> on Windows) when it is not.
/// </remarks>
public sealed record ProcessStartedNotification(
    int? ProcessId,
    DateTimeOffset StartTime,
    string Executable,
    string WorkingDirectory);
