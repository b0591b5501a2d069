namespace AgentOrchestrator.ExecutionPlane.Agents.Codex;

using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Maps the end of a Codex run to an <see cref="AgentResult"/>, in the order <see cref="CliOutcome"/> describes.
/// Success needs a completed turn; failed commands inside a completed turn do not fail it.
/// </summary>
public static class CodexOutcomeMapper
{
    private const string CliName = "Codex";

    public static AgentResult Map(
        CodexTerminalResult? terminalResult,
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

        var (inputTokens, outputTokens) = UsageJsonReader.ReadUsage(terminalResult.Usage, "input_tokens", "output_tokens");
        if (!terminalResult.IsSuccess)
        {
            return CliOutcome.Failed(
                $"{CliName} turn failed{CliOutcome.Detail(terminalResult.ResultText ?? stderrDigest)}",
                inputTokens,
                outputTokens);
        }

        return CliOutcome.Completed(CliName, terminalResult.ResultText, processResult, stderrDigest, inputTokens, outputTokens);
    }

    public static string SanitizeDiagnostic(string message, int maxLength) => CliOutcome.Sanitize(message, maxLength);
}
