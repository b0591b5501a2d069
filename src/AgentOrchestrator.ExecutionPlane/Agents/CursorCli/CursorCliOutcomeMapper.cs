namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Maps the end of a Cursor CLI run to an <see cref="AgentResult"/>, in the order <see cref="CliOutcome"/>
/// describes; a failed result names the tool calls Cursor rejected.
/// </summary>
public static class CursorCliOutcomeMapper
{
    private const string CliName = "Cursor";

    public static AgentResult Map(
        CursorCliTerminalResult? terminalResult,
        bool terminalResultMalformed,
        ProcessExecutionResult? processResult,
        bool callerCancelled,
        string? stderrDigest,
        bool lineLimitExceeded,
        IReadOnlyList<CursorCliPermissionDenial> denials)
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
            var rejected = denials.Count == 0
                ? string.Empty
                : $" (rejected tool calls: {string.Join(", ", denials.Select(d => d.ToolName))})";
            return CliOutcome.Failed(
                $"{CliName} run failed ({terminalResult.Subtype}){rejected}{CliOutcome.Detail(terminalResult.ResultText ?? stderrDigest)}");
        }

        return CliOutcome.Completed(CliName, terminalResult.ResultText, processResult, stderrDigest, null, null);
    }

    public static string SanitizeDiagnostic(string message, int maxLength) => CliOutcome.Sanitize(message, maxLength);
}
