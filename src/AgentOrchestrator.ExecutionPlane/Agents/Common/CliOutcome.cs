using System.Globalization;
using System.Text.RegularExpressions;
using AgentOrchestrator.ExecutionPlane.Git;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// The rules the CLI outcome mappers share. A mapper applies, in order: caller cancellation → Cancelled (so the
/// coordinator can tell a deadline); line limit, start failure, timeout or an unrequested stop → Failure; then its
/// own result checks; then a non-zero exit → Failure; else Success.
/// </summary>
internal static partial class CliOutcome
{
    public const int MaxErrorLength = 400;
    public const int MaxStreamLength = 8_000;

    public static AgentResult? MapProcessEnd(
        string cliName,
        ProcessExecutionResult? processResult,
        bool callerCancelled,
        bool lineLimitExceeded)
    {
        if (callerCancelled)
        {
            return AgentResult.Cancelled($"{cliName} run was cancelled.");
        }

        if (lineLimitExceeded)
        {
            return AgentResult.Failure($"{cliName} printed an output line over the line limit.");
        }

        return processResult?.Completion switch
        {
            ProcessCompletionKind.StartFailed => AgentResult.Failure(
                Sanitize($"{cliName} could not be started: {processResult.ErrorMessage}", MaxErrorLength)),
            ProcessCompletionKind.TimedOut => AgentResult.Failure($"{cliName} timed out."),
            ProcessCompletionKind.Cancelled => AgentResult.Failure(
                Sanitize($"{cliName} was stopped: {processResult.ErrorMessage ?? "cancelled"}", MaxErrorLength)),
            _ => null,
        };
    }

    public static AgentResult MissingResult(
        string cliName,
        bool terminalResultMalformed,
        ProcessExecutionResult? processResult,
        string? stderrDigest) =>
        AgentResult.Failure(terminalResultMalformed
            ? $"{cliName} printed a malformed result."
            : Sanitize($"{cliName} exited with code {FormatExitCode(processResult)} without a result{Detail(stderrDigest)}", MaxErrorLength));

    /// <summary>An error the CLI reported; limit or quota wording makes it a rate limit.</summary>
    public static AgentResult Failed(string error, int? inputTokens = null, int? outputTokens = null)
    {
        var sanitized = Sanitize(error, MaxErrorLength);
        return RateLimitWording().IsMatch(sanitized)
            ? AgentResult.RateLimited(sanitized, inputTokens: inputTokens, outputTokens: outputTokens)
            : AgentResult.Failure(sanitized, inputTokens, outputTokens);
    }

    /// <summary>A successful result still fails on a non-zero exit; a pull-request link in the text is the artifact.</summary>
    public static AgentResult Completed(
        string cliName,
        string? resultText,
        ProcessExecutionResult? processResult,
        string? stderrDigest,
        int? inputTokens,
        int? outputTokens)
    {
        if (processResult?.ExitCode is { } exitCode && exitCode != 0)
        {
            return AgentResult.Failure(
                Sanitize($"{cliName} exited with code {FormatExitCode(processResult)}{Detail(stderrDigest)}", MaxErrorLength),
                inputTokens,
                outputTokens);
        }

        var pullRequestUrl = PullRequestUrlExtractor.TryExtract(resultText);
        return AgentResult.Success(
            resultText is null ? null : Sanitize(resultText, MaxStreamLength),
            pullRequestUrl is null ? null : new AgentResultArtifacts(pullRequestUrl),
            inputTokens,
            outputTokens);
    }

    /// <summary>Drops control characters (keeping newlines and tabs), redacts secrets and truncates.</summary>
    public static string Sanitize(string message, int maxLength)
    {
        var text = new string(message.Where(ch => !char.IsControl(ch) || ch is '\n' or '\t').ToArray());
        text = ProviderSecretPattern().Replace(CliGitClient.RedactSecrets(text), "***");
        return text.Length <= maxLength ? text : text[..(maxLength - 1)] + "…";
    }

    public static string Detail(string? text) => string.IsNullOrWhiteSpace(text) ? "." : ": " + text;

    private static string FormatExitCode(ProcessExecutionResult? processResult) =>
        processResult?.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "?";

    [GeneratedRegex(@"(?i)\b(sk-[A-Za-z0-9_\-]{8,}|Bearer\s+[A-Za-z0-9._~+/\-]+=*)")]
    private static partial Regex ProviderSecretPattern();

    [GeneratedRegex(@"(?i)rate[ _-]?limit|usage limit|quota|too many requests|overloaded|\b429\b")]
    private static partial Regex RateLimitWording();
}
