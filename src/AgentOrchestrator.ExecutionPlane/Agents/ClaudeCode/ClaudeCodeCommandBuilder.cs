namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;

using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Maps a task and <see cref="ClaudeCodeOptions"/> to a headless <c>claude</c> run:
/// <c>-p --output-format stream-json --verbose [--resume &lt;id&gt;] --permission-mode &lt;mode&gt;
/// --permission-prompts none [--model &lt;m&gt;] [extra…] -- &lt;prompt&gt;</c> in the workspace root.
/// </summary>
public static class ClaudeCodeCommandBuilder
{
    /// <summary>Flags that set headless mode, output, permissions, model, session or workspace.</summary>
    private static readonly string[] ProtectedArgumentNames =
    {
        "-p", "--print",
        "--output-format", "--input-format",
        "--permission-mode", "--permission-prompts",
        "--dangerously-skip-permissions", "--allow-dangerously-skip-permissions",
        "--allowedTools", "--allowed-tools", "--tools",
        "--settings",
        "--model",
        "-r", "--resume", "-c", "--continue", "--session-id", "--fork-session",
        "--add-dir", "-w", "--worktree",
        "--bg", "--background"
    };

    /// <summary>Auth variables of the host that must not compete with an injected credential.</summary>
    internal static readonly string[] CompetingAuthEnvironmentVariableNames =
    {
        "ANTHROPIC_API_KEY",
        "CLAUDE_CODE_OAUTH_TOKEN"
    };

    public static ProcessDefinition Build(
        AgentExecutionContext context,
        ClaudeCodeOptions options,
        CredentialMaterial? credential = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);
        var settings = context.Settings ?? AgentExecutionSettings.None;

        // stream-json under --print needs --verbose.
        var args = new List<string> { "-p", "--output-format", "stream-json", "--verbose" };
        if (!string.IsNullOrWhiteSpace(context.ResumeFromSessionId))
        {
            args.Add("--resume");
            args.Add(context.ResumeFromSessionId.Trim());
        }

        // ReadOnly plans without changing anything; Unattended skips every permission check; otherwise file
        // edits are accepted and anything else that would prompt is denied, as nobody answers prompts here.
        args.Add("--permission-mode");
        args.Add(settings.ExecutionMode switch
        {
            AgentExecutionMode.ReadOnly => "plan",
            AgentExecutionMode.Unattended => "bypassPermissions",
            _ => "acceptEdits",
        });
        args.Add("--permission-prompts");
        args.Add("none");

        CliCommandLine.AppendModel(args, settings, options.Model);
        CliCommandLine.AppendAdditionalArguments(args, options.AdditionalArguments, ProtectedArgumentNames, "Claude Code");
        args.Add("--");
        args.Add(CliCommandLine.BuildPrompt(context.Task));

        return CliCommandLine.CreateDefinition(
            options.ExecutablePath,
            context,
            args,
            CliCommandLine.BuildEnvironmentOverrides(credential, CompetingAuthEnvironmentVariableNames));
    }
}
