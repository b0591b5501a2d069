/*
 * Runs each built-in CLI adapter, resolved from the service collection, against a shell script in
 * a temporary directory. Each run records the observer's events, the result and the arguments the
 * script received. The theory cases feed each CLI's stream format and compare the forwarded
 * events. Further tests cover a caller that cancels and an output line with no end, and a unit
 * test checks that JsonLineBuffer counts UTF-8 bytes across appended chunks.
 */
using System.Diagnostics;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane;
using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;
using AgentOrchestrator.ExecutionPlane.Agents.Codex;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;
using AgentOrchestrator.ExecutionPlane.Agents.CursorCli;
using AgentOrchestrator.ExecutionPlane.Processes;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.Tests.ExecutionPlane.Cli;

/// <summary>
/// Each adapter, as <c>AddBuiltInAgentAdapters</c> registers it, run whole through <see cref="LocalProcessExecutor"/>
/// against a shell script standing in for its CLI: the script records its arguments and prints a transcript in the
/// CLI's format, the last line unterminated.
/// </summary>
public sealed class CliAgentRunTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("cli-run-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Each case gives the CLI, its expected session id, a transcript in that CLI's format and the
    /// expected events as kind:text pairs joined by "|". Lines with no listed event, such as the
    /// rate-limit event, "not json" or the thinking delta, must forward nothing.
    /// </summary>
    [Theory]
    [InlineData("claude", "s1",
        """
        {"type":"system","subtype":"init","session_id":"s1"}
        {"type":"assistant","message":{"content":[{"type":"text","text":"Writing 😀 file"}]}}
        {"type":"assistant","message":{"content":[{"type":"tool_use","name":"Write","input":{}}]}}
        {"type":"user","message":{"content":[{"type":"tool_result","tool_use_id":"x","content":"ok"}]}}
        {"type":"rate_limit_event"}
        not json
        {"type":"result","subtype":"success","is_error":false,"result":"Done","session_id":"s1"}
        """,
        "progress:Claude Code session initialized|message:Assistant:Writing 😀 file|progress:Using tool Write|message:Tool:Tool result received")]
    [InlineData("codex", "t1",
        """
        {"type":"thread.started","thread_id":"t1"}
        {"type":"turn.started"}
        {"type":"item.started","item":{"type":"command_execution","command":"ls","status":"in_progress"}}
        {"type":"item.completed","item":{"type":"command_execution","command":"ls","status":"completed","exit_code":0}}
        {"type":"item.completed","item":{"type":"agent_message","text":"Done"}}
        {"type":"turn.completed","usage":{"input_tokens":1,"output_tokens":2}}
        """,
        "progress:Codex session initialized|progress:Codex turn started|progress:Running: ls|progress:Command exited (0): ls|message:Assistant:Done")]
    [InlineData("copilot", "c1",
        """
        {"type":"session.mcp_server_status_changed","data":{"serverName":"gh","status":"connected"}}
        {"type":"assistant.turn_start","data":{}}
        {"type":"tool.execution_start","data":{"toolName":"create"}}
        {"type":"tool.execution_complete","data":{"toolName":"create"}}
        {"type":"assistant.message","data":{"content":"Done"}}
        {"type":"assistant.turn_end","data":{}}
        {"type":"result","sessionId":"c1","exitCode":0}
        """,
        "progress:mcp gh: connected|progress:tool.execution_start: create|progress:tool.execution_complete: create|message:Assistant:Done")]
    [InlineData("cursor", "u1",
        """
        {"type":"system","subtype":"init","session_id":"u1"}
        {"type":"user","message":{}}
        {"type":"thinking","subtype":"delta"}
        {"type":"assistant","message":{"content":[{"type":"text","text":"Working"}]}}
        {"type":"tool_call","subtype":"started","call_id":"c1","tool_call":{"writeToolCall":{"args":{"path":"a.txt"}}}}
        {"type":"tool_call","subtype":"completed","call_id":"c1","tool_call":{"writeToolCall":{"args":{},"result":{"success":{}}}}}
        {"type":"result","subtype":"success","is_error":false,"result":"Done","session_id":"u1"}
        """,
        "progress:Cursor session initialized|message:Assistant:Working|progress:Using tool write|message:Tool:Tool write completed")]
    public async Task An_adapter_runs_its_cli_and_forwards_the_stream(string cli, string sessionId, string transcript, string events)
    {
        var observer = new RecordingObserver();

        // Line endings are normalized so the transcript matches on every platform.
        var result = await RunAsync(cli, transcript.Replace("\r\n", "\n"), observer, CancellationToken.None);

        Assert.Equal((AgentCompletionStatus.Succeeded, "Done", sessionId), (result.Status, result.Summary, result.ProviderSessionId));
        // The observer sees "started", then the forwarded events in order, then one completion
        // line with status and summary.
        Assert.Equal(["started", .. events.Split('|'), "completed:Succeeded:Done"], observer.Lines);
        var arguments = await File.ReadAllLinesAsync(Path.Combine(_directory, "cli.args"));
        // The script wrote one argument per line, and the prompt is the last one, with or without
        // a "--prompt=" prefix.
        Assert.Equal("Fix bug", arguments[^1].Replace("--prompt=", ""));
    }

    [Theory]
    [InlineData("cancelled", "Cancelled", "cancelled")]
    [InlineData("line limit", "Failed", "line over the line limit")]
    public async Task A_cancelled_caller_or_an_endless_line_stops_the_cli(string reason, string status, string text)
    {
        var observer = new RecordingObserver();
        // Only the cancellation case gets a 300 ms timeout; the line-limit case must end on its
        // own.
        using var cts = new CancellationTokenSource(reason == "cancelled" ? TimeSpan.FromMilliseconds(300) : Timeout.InfiniteTimeSpan);
        var stopwatch = Stopwatch.StartNew();

        // The line-limit case ends with 600 bytes and no newline, over the 512-byte
        // MaxJsonLineBytes set for the Claude adapter.
        var transcript = """{"type":"system","subtype":"init"}""" + "\n" + (reason == "cancelled" ? "" : new string('x', 600));
        // With sleep the script keeps running for 30 seconds after its output, so only
        // cancellation or the line limit can end the run in time.
        var result = await RunAsync("claude", transcript, observer, cts.Token, sleep: true);

        Assert.Equal(status, result.Status.ToString());
        Assert.Contains(text, result.Summary ?? result.Error);
        // Well under the script's 30-second sleep, so the process was stopped rather than left to
        // finish.
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(15));
        Assert.Equal(("started", $"completed:{status}:{result.Summary ?? result.Error}"), (observer.Lines[0], observer.Lines[^1]));
    }

    [Fact]
    public void The_line_buffer_counts_utf8_bytes_across_chunks_and_strips_line_endings()
    {
        // With a 4-byte limit: "ab\r\n" yields "ab" and leaves a lone high surrogate. Its low half
        // makes the emoji's 4 UTF-8 bytes, still within the limit. "!" raises the count to 5, so
        // that line is returned but flagged as over the limit.
        var buffer = new JsonLineBuffer(maxLineBytes: 4);

        buffer.Append("ab\r\n\uD83D");
        Assert.True(buffer.TryTakeLine(out var line, out var exceeds));
        Assert.Equal(("ab", false), (line, exceeds));
        buffer.Append("\uDE00");
        Assert.Equal((4, false), (buffer.BufferedByteLength, buffer.ExceedsLimit));
        buffer.Append("!\n");
        Assert.True(buffer.TryTakeLine(out line, out exceeds));
        Assert.Equal(("😀!", true), (line, exceeds));
        Assert.False(buffer.TryTakeLine(out _, out _));
    }

    private async Task<AgentResult> RunAsync(string cli, string transcript, IAgentObserver observer, CancellationToken cancellationToken, bool sleep = false)
    {
        var script = Path.Combine(_directory, "cli");
        await File.WriteAllTextAsync(script + ".out", transcript, cancellationToken);
        // The script writes its arguments to cli.args, prints noise to stderr, replays the
        // transcript as it stands (so its last line stays unterminated), then sleeps if asked.
        await File.WriteAllTextAsync(script, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\necho warming up >&2\ncat \"$0.out\"\n{(sleep ? "sleep 30\n" : "")}");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The adapters as the program registers them, each pointed at the script.
        await using var provider = new ServiceCollection()
            .AddExecutionPlane()
            .AddBuiltInAgentAdapters()
            .AddSingleton<ICredentialResolver>(HostAmbientCredentialResolver.Instance)
            .AddSingleton(new ClaudeCodeOptions { ExecutablePath = script, MaxJsonLineBytes = 512 })
            .AddSingleton(new CodexOptions { ExecutablePath = script })
            .AddSingleton(new CopilotCliOptions { ExecutablePath = script })
            .AddSingleton(new CursorCliOptions { ExecutablePath = script })
            .BuildServiceProvider();
        // Maps the short CLI name to the key its adapter reports.
        var key = cli switch { "claude" => "claude-code", "codex" => "codex", "copilot" => "copilot-cli", _ => "cursor-cli" };
        var agent = provider.GetServices<IAgent>().Single(a => a.AgentKey == key);
        var context = CliTestSupport.Context(_directory);
        return await agent.ExecuteAsync(context, observer, cancellationToken);
    }
}
