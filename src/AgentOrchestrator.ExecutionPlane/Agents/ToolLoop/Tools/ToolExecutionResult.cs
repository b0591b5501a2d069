namespace AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;

/// <summary>The outcome of executing one in-process tool call.</summary>
/// <param name="Success">
/// <see langword="true"/> when the tool ran and reported no failure; <see langword="false"/> for
/// any failed outcome. <strong>Not</strong> sufficient on its own to label a failed outcome as a
/// tool-loop fault or a command-reported failure — read <paramref name="FailureKind"/> as that
/// distinction.
/// </param>
/// <param name="Output">
/// Human/model-readable tool output (stdout + stderr, file content, …) — fed back into
/// the model loop either way. Always meaningful content.
/// </param>
/// <param name="FailureKind">
/// The failure axis (<see cref="ToolFailureKind"/>):
/// <see cref="ToolFailureKind.ToolFault"/> (the loop's direct tools — validation / file-system /
/// framing errors) versus <see cref="ToolFailureKind.CommandReportedFailure"/> (a command ran, the
/// work was correctly recorded, and it reported a nonzero status — e.g. a test suite failing).
/// </param>
/// <param name="FailureSummary">
/// A short summary of a tool fault's cause. <see langword="null"/> on success and for
/// command-reported failures.
/// </param>
public sealed record ToolExecutionResult(
    bool Success,
    string Output,
    ToolFailureKind FailureKind = ToolFailureKind.None,
    string? FailureSummary = null)
{
    /// <summary>
    /// Leaves FailureKind at None and FailureSummary null, which is what marks a success.
    /// </summary>
    public static ToolExecutionResult Ok(string output) =>
        new(true, output);

    /// <summary>
    /// A tool-loop fault: validation error, file not found, malformed framing — the loop's own
    /// direct tool broke, not a command. Output doubles as the failure summary unless one is given.
    /// </summary>
    public static ToolExecutionResult Failed(string output, string? summary = null) =>
        new(
            Success: false,
            Output: output,
            FailureKind: ToolFailureKind.ToolFault,
            FailureSummary: summary ?? output);

    /// <summary>
    /// A command-reported failure: the command ran (so the attempt and its output are recorded) and
    /// reported a nonzero exit — e.g. a test suite that failed. Not a tool-loop fault.
    /// </summary>
    public static ToolExecutionResult CommandFailed(string output) =>
        new(
            Success: false,
            Output: output,
            FailureKind: ToolFailureKind.CommandReportedFailure);
}
