namespace AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;

using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Maps the end of a Copilot CLI run to an <see cref="AgentResult"/>, in the order <see cref="CliOutcome"/>
/// describes. Success needs a result with exit code 0 after an ended, unaborted turn.
/// </summary>
public static class CopilotCliOutcomeMapper
{
    private const string CliName = "Copilot CLI";

    public static AgentResult Map(
        CopilotCliTerminalResult? terminalResult,
        bool terminalResultMalformed,
        ProcessExecutionResult? processResult,
        bool callerCancelled,
        string? stderrDigest,
        bool lineLimitExceeded = false)
    {
        if (CliOutcome.MapProcessEnd(CliName, processResult, callerCancelled, lineLimitExceeded) is { } ended)
        {
            return ended;
        }

        if (terminalResult is null)
        {
            return CliOutcome.MissingResult(CliName, terminalResultMalformed, processResult, stderrDigest);
        }

        if (!terminalResult.IsSuccess)
        {
            var reason = terminalResult.Aborted ? "was aborted"
                : !terminalResult.TurnCompleted ? "ended before its turn did"
                : $"reported exit code {terminalResult.ExitCode}";
            return CliOutcome.Failed($"{CliName} {reason}{CliOutcome.Detail(stderrDigest)}");
        }

        return CliOutcome.Completed(CliName, terminalResult.ResultText, processResult, stderrDigest, null, null);
    }

    public static string SanitizeDiagnostic(string message, int maxLength) => CliOutcome.Sanitize(message, maxLength);
}
