namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Pure mapping from a task + <see cref="CursorCliOptions"/> to a
/// <see cref="ProcessDefinition"/> for the Cursor Agent (Cursor CLI) binary in its
/// non-interactive headless mode.
/// </summary>
public sealed class CursorCliCommandBuilder
{
    /// <summary>
    /// Flags that control headless mode, output format, safety, model, credentials, endpoint,
    /// session or workspace; allowing them via AdditionalArguments would bypass the values set in
    /// BuildArguments.
    /// </summary>
    private static readonly string[] ProtectedArgumentNames =
    {
        "-p", "--print",
        "--output-format",
        "--stream-partial-output",
        "-f", "--force",
        "--yolo",
        "--trust",
        "--auto-review",
        "--sandbox",
        "--approve-mcps",
        "--mode", "--plan",
        "--model",
        "--api-key", "--auth-token",
        "-e", "--endpoint",
        "-H", "--header",
        "--resume", "--continue",
        "--workspace", "--add-dir",
        "-w", "--worktree", "--worktree-base"
    };

    /// <summary>
    /// Environment keys a user's Cursor session may have set that must not compete with an
    /// injected credential.
    /// </summary>
    internal static readonly string[] CompetingAuthEnvironmentVariableNames =
    {
        "CURSOR_API_KEY",
        "CURSOR_AUTH_TOKEN"
    };

    /// <summary>The only output format this backend supports.</summary>
    public const string OutputFormatStreamJson = "stream-json";

    private static void AppendExecutionMode(List<string> args, CursorCliOptions options, AgentExecutionMode? executionMode)
    {
        if (executionMode is { } resolved)
        {
            switch (resolved)
            {
                // ReadOnly uses Cursor's read-only --mode plan.
                case AgentExecutionMode.ReadOnly:
                    args.Add("--mode");
                    args.Add("plan");
                    // --trust is what makes Cursor honor --sandbox; it stays paired with a
                    // fixed mode and is never emitted alone.
                    args.Add("--trust");
                    // A blank SandboxMode emits --trust without --sandbox.
                    AppendSandboxMode(args, options);
                    return;
                case AgentExecutionMode.Unattended:
                    // --force grants Cursor full headless autonomy; the sandbox floor is not
                    // applied in this mode.
                    args.Add("--force");
                    // No --trust or --sandbox is added in this mode.
                    return;
            }
        }

        // Any other mode, or no per-execution mode: keep workspace trust and sandbox as a floor.
        args.Add("--trust");
        AppendSandboxMode(args, options);
    }

    private static void AppendSandboxMode(List<string> args, CursorCliOptions options)
    {
        // A blank value adds nothing and does not throw.
        if (string.IsNullOrWhiteSpace(options.SandboxMode))
        {
            return;
        }

        var sandboxMode = options.SandboxMode.Trim();
        if (sandboxMode.Equals("disabled", StringComparison.OrdinalIgnoreCase))
        {
            // Weakened safety is an explicit owner decision, never a constructor default.
            throw new ArgumentException(
                $"SandboxMode '{sandboxMode}' removes the sandbox. Set {nameof(AgentResource)}.{nameof(AgentResource.ExecutionMode)} to {nameof(AgentExecutionMode.Unattended)} instead, so the decision is Owner-gated and audited.",
                nameof(options));
        }

        // Any value other than enabled would reach the provider verbatim, so refuse rather
        // than pass it through.
        if (!sandboxMode.Equals("enabled", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"SandboxMode '{sandboxMode}' is not a recognized Cursor sandbox mode (enabled).",
                nameof(options));
        }

        args.Add("--sandbox");
        args.Add("enabled");
    }

    /// <summary>
    /// Throws ArgumentException for a blank executable or workspace root, or for a rejected sandbox
    /// mode or protected extra argument.
    /// </summary>
    public static ProcessDefinition Build(
        AgentExecutionContext context,
        CursorCliOptions options,
        CredentialMaterial? credential = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);

        var arguments = BuildArguments(CliCommandLine.BuildPrompt(context.Task), options, context.Settings, context.ResumeFromSessionId);
        var environment = CliCommandLine.BuildEnvironmentOverrides(credential, CompetingAuthEnvironmentVariableNames);
        return CliCommandLine.CreateDefinition(options.ExecutablePath, context, arguments, environment);
    }

    internal static IReadOnlyList<string> BuildArguments(
        string prompt,
        CursorCliOptions options,
        AgentExecutionSettings? settings = null,
        string? resumeFromSessionId = null)
    {
        // Null settings behave as no overrides, leading to the trust-and-sandbox floor.
        settings ??= AgentExecutionSettings.None;
        var args = new List<string>
        {
            // Headless single-prompt mode + machine-readable streaming output.
            "-p",
            "--output-format", OutputFormatStreamJson
        };

        // Native session resume. Cursor takes the provider's own session id via --resume.
        if (!string.IsNullOrWhiteSpace(resumeFromSessionId))
        {
            args.Add("--resume");
            // Must precede the `--` separator, otherwise it would be read as prompt text.
            args.Add(resumeFromSessionId.Trim());
        }

        AppendExecutionMode(args, options, settings.ExecutionMode);

        // Per-execution override wins over the configured default.
        CliCommandLine.AppendModel(args, settings, options.Model);

        // Extra arguments go after all governed flags and before `--`; empty entries are skipped,
        // and one protected flag rejects the whole build.
        CliCommandLine.AppendAdditionalArguments(args, options.AdditionalArguments, ProtectedArgumentNames, "Cursor CLI");

        // Everything after `--` is the literal prompt (avoids shell re-quoting).
        args.Add("--");
        args.Add(prompt);
        return args;
    }

    /// <summary>
    /// Non-secret summary for execution logs: argv with long or multi-line arguments replaced
    /// by a length marker, and environment variable names without their values.
    /// </summary>
    public static string DescribeInvocation(ProcessDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var parts = new System.Text.StringBuilder();
        parts.Append(definition.Executable);
        foreach (var argument in definition.Arguments)
        {
            parts.Append(' ');
            // Over 80 characters or any newline is replaced by its length, which hides the prompt
            // and long values; shorter arguments such as the model or session id appear verbatim.
            if (argument.Contains('\n', StringComparison.Ordinal) || argument.Length > 80)
            {
                parts.Append(System.Globalization.CultureInfo.InvariantCulture, $"<arg:{argument.Length}chars>");
            }
            else
            {
                parts.Append(argument);
            }
        }

        if (definition.EnvironmentVariables is { Count: > 0 } environment)
        {
            parts.Append(" env[");
            // Names are sorted ordinally so the log line is stable across runs.
            parts.Append(string.Join(',', environment.Keys.Order(StringComparer.Ordinal)));
            parts.Append(']');
        }

        return parts.ToString();
    }
}
