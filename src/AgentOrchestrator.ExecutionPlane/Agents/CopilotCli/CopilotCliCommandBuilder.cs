namespace AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;

using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>
/// Maps a task and <see cref="CopilotCliOptions"/> to a non-interactive <c>copilot</c> run:
/// <c>--output-format json --no-ask-user [--resume=&lt;id&gt;] &lt;permissions&gt; [--model &lt;m&gt;] [extra…]
/// --prompt=&lt;prompt&gt;</c> in the workspace root. The prompt is joined to its flag so that text starting
/// with '-' is still read as the prompt.
/// </summary>
public static class CopilotCliCommandBuilder
{
    /// <summary>Flags that set prompt mode, output, permissions, agent mode, model, session or workspace.</summary>
    private static readonly string[] ProtectedArgumentNames =
    {
        "-p", "--prompt", "-i", "--interactive",
        "--output-format", "-s", "--silent",
        "--allow-all-tools", "--allow-all-paths", "--allow-all-urls", "--allow-all", "--yolo",
        "--mode", "--plan", "--autopilot",
        "--model",
        "-r", "--resume", "--continue", "--session-id", "--connect",
        "-C", "--add-dir",
        "--acp", "--remote"
    };

    /// <summary>Auth variables of the host that must not compete with an injected credential.</summary>
    internal static readonly string[] CompetingAuthEnvironmentVariableNames =
    {
        "COPILOT_GITHUB_TOKEN",
        "COPILOT_PROVIDER_API_KEY",
        "COPILOT_PROVIDER_BEARER_TOKEN"
    };

    public static ProcessDefinition Build(
        AgentExecutionContext context,
        CopilotCliOptions options,
        CredentialMaterial? credential = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);
        var settings = context.Settings ?? AgentExecutionSettings.None;

        var args = new List<string> { "--output-format", "json", "--no-ask-user" };
        if (!string.IsNullOrWhiteSpace(context.ResumeFromSessionId))
        {
            args.Add("--resume=" + context.ResumeFromSessionId.Trim());
        }

        // Prompt mode needs tools allowed up front. ReadOnly denies writes and shell (denials beat
        // --allow-all-tools); Unattended also lifts the path and URL checks; otherwise file access stays
        // confined to the working directory.
        switch (settings.ExecutionMode)
        {
            case AgentExecutionMode.ReadOnly:
                args.AddRange(["--allow-all-tools", "--deny-tool=write", "--deny-tool=shell"]);
                break;
            case AgentExecutionMode.Unattended:
                args.Add("--allow-all");
                break;
            default:
                args.Add("--allow-all-tools");
                break;
        }

        CliCommandLine.AppendModel(args, settings, options.Model);
        CliCommandLine.AppendAdditionalArguments(args, options.AdditionalArguments, ProtectedArgumentNames, "Copilot CLI");
        args.Add("--prompt=" + CliCommandLine.BuildPrompt(context.Task));

        return CliCommandLine.CreateDefinition(
            options.ExecutablePath,
            context,
            args,
            CliCommandLine.BuildEnvironmentOverrides(credential, CompetingAuthEnvironmentVariableNames));
    }
}
