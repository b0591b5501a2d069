namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;

using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>Maps the end of a Claude Code run to an <see cref="AgentResult"/>, in the order <see cref="CliOutcome"/> describes.</summary>
public static class ClaudeCodeOutcomeMapper
{
    private const string CliName = "Claude Code";

    public static AgentResult Map(
        ClaudeCodeTerminalResult? terminalResult,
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
        if (terminalResult.IsError || !string.Equals(terminalResult.Subtype, "success", StringComparison.Ordinal))
        {
            var detail = terminalResult.Errors.Count > 0
                ? string.Join("; ", terminalResult.Errors)
                : terminalResult.ResultText ?? stderrDigest;
            return CliOutcome.Failed($"{CliName} run failed ({terminalResult.Subtype}){CliOutcome.Detail(detail)}", inputTokens, outputTokens);
        }

        return CliOutcome.Completed(CliName, terminalResult.ResultText, processResult, stderrDigest, inputTokens, outputTokens);
    }

    public static string SanitizeDiagnostic(string message, int maxLength) => CliOutcome.Sanitize(message, maxLength);
}
