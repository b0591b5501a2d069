namespace AgentOrchestrator.ExecutionPlane.Agents.Codex;

using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Maps a task and <see cref="CodexOptions"/> to a non-interactive <c>codex exec</c> run:
/// <c>exec --json --skip-git-repo-check &lt;sandbox&gt; [--model &lt;m&gt;] [extra…] [resume &lt;id&gt;] -- &lt;prompt&gt;</c>
/// in the workspace root, which holds the repositories but is not one itself.
/// </summary>
public static class CodexCommandBuilder
{
    /// <summary>Flags that set the output, sandbox, approvals, model, provider, session or workspace.</summary>
    private static readonly string[] ProtectedArgumentNames =
    {
        "--json",
        "-s", "--sandbox",
        "--dangerously-bypass-approvals-and-sandbox", "--dangerously-bypass-hook-trust", "--approve-for-me",
        "-m", "--model",
        "-c", "--config", "-p", "--profile", "--oss", "--local-provider",
        "resume", "--last",
        "-C", "--cd", "--add-dir", "--worktree"
    };

    /// <summary>Auth variables of the host that must not compete with an injected credential.</summary>
    internal static readonly string[] CompetingAuthEnvironmentVariableNames =
    {
        "OPENAI_API_KEY",
        "CODEX_API_KEY",
        "CODEX_ACCESS_TOKEN"
    };

    public static ProcessDefinition Build(
        AgentExecutionContext context,
        CodexOptions options,
        CredentialMaterial? credential = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);
        var settings = context.Settings ?? AgentExecutionSettings.None;

        var args = new List<string> { "exec", "--json", "--skip-git-repo-check" };
        switch (settings.ExecutionMode)
        {
            case AgentExecutionMode.ReadOnly:
                args.Add("--sandbox");
                args.Add("read-only");
                break;
            case AgentExecutionMode.Unattended:
                args.Add("--dangerously-bypass-approvals-and-sandbox");
                break;
            default:
                args.Add("--sandbox");
                args.Add("workspace-write");
                break;
        }

        CliCommandLine.AppendModel(args, settings, options.Model);
        CliCommandLine.AppendAdditionalArguments(args, options.AdditionalArguments, ProtectedArgumentNames, "Codex");

        // `exec resume` has no sandbox flag of its own; the exec options above still apply to it.
        if (!string.IsNullOrWhiteSpace(context.ResumeFromSessionId))
        {
            args.Add("resume");
            args.Add(context.ResumeFromSessionId.Trim());
        }

        args.Add("--");
        args.Add(CliCommandLine.BuildPrompt(context.Task));

        return CliCommandLine.CreateDefinition(
            options.ExecutablePath,
            context,
            args,
            CliCommandLine.BuildEnvironmentOverrides(credential, CompetingAuthEnvironmentVariableNames));
    }
}
