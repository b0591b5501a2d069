using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;

namespace AgentOrchestrator.Tests.ExecutionPlane.Cli;

public class CliCommandBuilderTests
{
    [Theory]
    [InlineData("claude", AgentExecutionMode.ReadOnly, null, "-p --output-format stream-json --verbose --permission-mode plan --permission-prompts none --model m1 -- Fix bug")]
    [InlineData("claude", AgentExecutionMode.Standard, "s1", "-p --output-format stream-json --verbose --resume s1 --permission-mode acceptEdits --permission-prompts none --model m1 -- Fix bug")]
    [InlineData("claude", AgentExecutionMode.Unattended, null, "-p --output-format stream-json --verbose --permission-mode bypassPermissions --permission-prompts none --model m1 -- Fix bug")]
    [InlineData("codex", AgentExecutionMode.ReadOnly, null, "exec --json --skip-git-repo-check --sandbox read-only --model m1 -- Fix bug")]
    [InlineData("codex", AgentExecutionMode.Standard, "t1", "exec --json --skip-git-repo-check --sandbox workspace-write --model m1 resume t1 -- Fix bug")]
    [InlineData("codex", AgentExecutionMode.Unattended, null, "exec --json --skip-git-repo-check --dangerously-bypass-approvals-and-sandbox --model m1 -- Fix bug")]
    [InlineData("copilot", AgentExecutionMode.ReadOnly, null, "--output-format json --no-ask-user --allow-all-tools --deny-tool=write --deny-tool=shell --model m1 --prompt=Fix bug")]
    [InlineData("copilot", AgentExecutionMode.Standard, "c1", "--output-format json --no-ask-user --resume=c1 --allow-all-tools --model m1 --prompt=Fix bug")]
    [InlineData("copilot", AgentExecutionMode.Unattended, null, "--output-format json --no-ask-user --allow-all --model m1 --prompt=Fix bug")]
    [InlineData("cursor", AgentExecutionMode.ReadOnly, null, "-p --output-format stream-json --mode plan --trust --sandbox enabled --model m1 -- Fix bug")]
    [InlineData("cursor", AgentExecutionMode.Standard, "u1", "-p --output-format stream-json --resume u1 --trust --sandbox enabled --model m1 -- Fix bug")]
    [InlineData("cursor", AgentExecutionMode.Unattended, null, "-p --output-format stream-json --force --model m1 -- Fix bug")]
    public void Each_execution_mode_gives_its_command_line(string cli, AgentExecutionMode mode, string? resume, string expected)
    {
        var definition = CliTestSupport.Build(cli, CliTestSupport.Context("/work/ws", mode, resume), cli, []);

        Assert.Equal(expected, string.Join(' ', definition.Arguments));
        Assert.Equal((cli, "/work/ws"), (definition.Executable, definition.WorkingDirectory));
    }

    [Theory]
    [InlineData("claude", "--dangerously-skip-permissions")]
    [InlineData("claude", "--Permission-Mode=bypassPermissions")]
    [InlineData("codex", "-c")]
    [InlineData("codex", "--SANDBOX=danger-full-access")]
    [InlineData("copilot", "--yolo")]
    [InlineData("copilot", "--resume=x")]
    [InlineData("cursor", "--force")]
    public void A_protected_flag_in_the_extra_arguments_is_refused(string cli, string flag)
    {
        var context = CliTestSupport.Context("/work/ws");

        Assert.Throws<ArgumentException>(() => CliTestSupport.Build(cli, context, cli, ["--verbose-extra", flag]));
        var allowed = CliTestSupport.Build(cli, context, cli, ["--extra"]).Arguments;
        Assert.Contains("--extra", allowed);
    }

    [Fact]
    public void The_prompt_is_the_title_then_a_blank_line_and_the_description()
    {
        var definition = CliTestSupport.Build("claude", CliTestSupport.Context("/work/ws", description: " Details "), "claude", []);

        Assert.Equal("Fix bug" + Environment.NewLine + Environment.NewLine + "Details", definition.Arguments[^1]);
    }

    [Theory]
    [InlineData("claude", "ANTHROPIC_API_KEY", "ANTHROPIC_API_KEY=k,CLAUDE_CODE_OAUTH_TOKEN=")]
    [InlineData("codex", "OPENAI_API_KEY", "CODEX_ACCESS_TOKEN=,CODEX_API_KEY=,OPENAI_API_KEY=k")]
    [InlineData("copilot", "COPILOT_GITHUB_TOKEN", "COPILOT_GITHUB_TOKEN=k,COPILOT_PROVIDER_API_KEY=,COPILOT_PROVIDER_BEARER_TOKEN=")]
    [InlineData("cursor", "CURSOR_API_KEY", "CURSOR_API_KEY=k,CURSOR_AUTH_TOKEN=")]
    public void A_credential_blanks_the_competing_keys_and_host_ambient_inherits_the_host(string cli, string variable, string expected)
    {
        var context = CliTestSupport.Context("/work/ws");
        using var credential = CredentialMaterial.FromEnvironmentOverrides(CredentialKind.ApiKey, new Dictionary<string, string> { [variable] = "k" });

        var environment = CliTestSupport.Build(cli, context, cli, [], credential).EnvironmentVariables!;

        Assert.Equal(expected, string.Join(',', environment.OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => $"{e.Key}={e.Value}")));
        Assert.Null(CliTestSupport.Build(cli, context, cli, [], CredentialMaterial.HostAmbient()).EnvironmentVariables);
        Assert.Null(CliTestSupport.Build(cli, context, cli, []).EnvironmentVariables);
    }
}
