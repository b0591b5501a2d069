using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;
using AgentOrchestrator.ExecutionPlane.Agents.Codex;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;
using AgentOrchestrator.ExecutionPlane.Agents.CursorCli;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.Tests.ExecutionPlane.Cli;

/// <summary>Each CLI's stdout, in its own format and without a final newline, parsed and mapped to the outcome.</summary>
public class CliOutcomeMapperTests
{
    private const int LineLimit = 256;
    private const string Done = "Done https://github.com/o/r/pull/7";

    private static readonly Dictionary<string, string> Stdout = new()
    {
        ["claude/success"] = """{"type":"system","subtype":"init"}""" + "\n" + """{"type":"result","subtype":"success","is_error":false,"result":"Done https://github.com/o/r/pull/7","session_id":"s1","usage":{"input_tokens":3,"output_tokens":4}}""",
        ["claude/error"] = """{"type":"result","subtype":"error_during_execution","is_error":true,"errors":["boom"]}""",
        ["claude/rate"] = """{"type":"result","subtype":"success","is_error":true,"result":"API Error: 429 rate_limit_error"}""",
        ["claude/malformed"] = """{"type":"result","subtype":"success",""",
        ["claude/missing"] = """{"type":"system","subtype":"init"}""",
        ["codex/success"] = """{"type":"thread.started","thread_id":"t1"}""" + "\r\n" + """{"type":"item.completed","item":{"type":"agent_message","text":"Done https://github.com/o/r/pull/7"}}""" + "\n\n" + """{"type":"turn.completed","usage":{"input_tokens":3,"output_tokens":4}}""",
        ["codex/error"] = """{"type":"turn.failed","error":{"message":"boom"}}""",
        ["codex/rate"] = """{"type":"turn.failed","error":{"message":"Rate limit reached for requests"}}""",
        ["codex/malformed"] = """{"type":"turn.completed",""",
        ["codex/missing"] = """{"type":"thread.started","thread_id":"t1"}""",
        ["copilot/success"] = """{"type":"assistant.message","data":{"content":"Done https://github.com/o/r/pull/7"}}""" + "\n" + """{"type":"assistant.turn_end","data":{}}""" + "\n" + """{"type":"result","sessionId":"c1","exitCode":0}""",
        ["copilot/error"] = """{"type":"abort"}""" + "\n" + """{"type":"result","sessionId":"c1","exitCode":0}""",
        ["copilot/rate"] = """{"type":"assistant.turn_end"}""" + "\n" + """{"type":"result","sessionId":"c1","exitCode":1}""",
        ["copilot/malformed"] = """{"type":"result","sessionId":""",
        ["copilot/missing"] = """{"type":"assistant.turn_end"}""",
        ["cursor/success"] = """{"type":"system","subtype":"init","session_id":"u1"}""" + "\n" + """{"type":"result","subtype":"success","is_error":false,"result":"Done https://github.com/o/r/pull/7","session_id":"u1"}""",
        ["cursor/error"] = """{"type":"tool_call","subtype":"completed","call_id":"c9","tool_call":{"shellToolCall":{"result":{"rejected":{}}}}}""" + "\n" + """{"type":"result","subtype":"error","is_error":true,"result":"boom"}""",
        ["cursor/rate"] = """{"type":"result","subtype":"error","is_error":true,"result":"You have hit your usage limit"}""",
        ["cursor/malformed"] = """{"type":"result","subtype":""",
        ["cursor/missing"] = """{"type":"system","subtype":"init"}""",
    };

    public static TheoryData<string, string> Cases()
    {
        var data = new TheoryData<string, string>();
        foreach (var cli in new[] { "claude", "codex", "copilot", "cursor" })
        {
            foreach (var branch in new[] { "success", "error", "rate", "malformed", "missing", "nonzero", "cancelled", "linelimit" })
            {
                data.Add(cli, branch);
            }
        }

        data.Add("claude", "startfailed");
        data.Add("claude", "timedout");
        data.Add("claude", "stopped");
        return data;
    }

    [Theory]
    [MemberData(nameof(Cases))]
    public void Each_branch_maps_to_its_outcome(string cli, string branch)
    {
        var stdout = branch switch
        {
            "nonzero" or "cancelled" or "startfailed" or "timedout" or "stopped" => Stdout[$"{cli}/success"],
            "linelimit" => Stdout[$"{cli}/success"] + "\n{\"type\":\"" + new string('x', LineLimit) + "\"}\n" + Stdout[$"{cli}/success"],
            _ => Stdout[$"{cli}/{branch}"],
        };
        var process = branch switch
        {
            "nonzero" or "missing" => Process(ProcessCompletionKind.Exited, 1),
            "cancelled" => Process(ProcessCompletionKind.Cancelled, null),
            "startfailed" => Process(ProcessCompletionKind.StartFailed, null, "Process could not be started: no such file"),
            "timedout" => Process(ProcessCompletionKind.TimedOut, null),
            "stopped" => Process(ProcessCompletionKind.Cancelled, null, "Process observer failed (IOException): disk"),
            _ => Process(ProcessCompletionKind.Exited, cli == "copilot" && branch == "rate" ? 1 : 0),
        };
        var digest = branch == "rate" ? "HTTP 429 Too Many Requests" : "stderr said no";

        var result = ParseAndMap(cli, stdout, process, callerCancelled: branch == "cancelled", digest);

        var expected = branch switch
        {
            "success" => "Succeeded",
            "cancelled" => "Cancelled",
            "rate" => "Failed rate-limited",
            _ => "Failed",
        };
        Assert.Equal(expected, result.Status + (result.RateLimit is null ? "" : " rate-limited"));
        var text = result.Summary ?? result.Error!;
        Assert.Contains(branch switch
        {
            "success" => Done,
            "error" => cli switch { "copilot" => "was aborted", "cursor" => "(rejected tool calls: shell): boom", _ => "boom" },
            "malformed" => "malformed result",
            "missing" => "exited with code 1 without a result: stderr said no",
            "nonzero" => "exited with code 1: stderr said no",
            "cancelled" => "cancelled",
            "linelimit" => "line limit",
            "startfailed" => "no such file",
            "timedout" => "timed out",
            "stopped" => "Process observer failed",
            _ => "",
        }, text);
        if (branch == "success")
        {
            Assert.Equal("https://github.com/o/r/pull/7", result.Artifacts?.PullRequestUrl);
            Assert.Equal(cli is "claude" or "codex" ? (3, 4) : (null, null), (result.InputTokens, result.OutputTokens));
        }
    }

    [Fact]
    public void Sanitizing_drops_control_characters_redacts_secrets_and_truncates()
    {
        var sanitized = ClaudeCodeOutcomeMapper.SanitizeDiagnostic("key sk-ant-abcdef123456 url https://user:pw@host/x \u001b[31mred\nnext " + new string('z', 100), 60);

        Assert.Equal("key *** url https://***@host/x [31mred\nnext zzzzzzzzzzzzzzz…", sanitized);
    }

    private static ProcessExecutionResult Process(ProcessCompletionKind kind, int? exitCode, string? error = null) =>
        new(kind, exitCode, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, error);

    private static AgentResult ParseAndMap(string cli, string stdout, ProcessExecutionResult process, bool callerCancelled, string digest)
    {
        switch (cli)
        {
            case "claude":
                var claude = new ClaudeCodeOutputParser(LineLimit);
                Feed(claude, stdout);
                return ClaudeCodeOutcomeMapper.Map(claude.TerminalResult, claude.TerminalResultMalformed, process, callerCancelled, digest, claude.LineLimitExceeded);
            case "codex":
                var codex = new CodexOutputParser(LineLimit);
                Feed(codex, stdout);
                return CodexOutcomeMapper.Map(codex.TerminalResult, codex.TerminalResultMalformed, process, callerCancelled, digest, codex.LineLimitExceeded);
            case "copilot":
                var copilot = new CopilotCliOutputParser(LineLimit);
                Feed(copilot, stdout);
                return CopilotCliOutcomeMapper.Map(copilot.TerminalResult, copilot.TerminalResultMalformed, process, callerCancelled, digest, copilot.LineLimitExceeded);
            default:
                var cursor = new CursorCliOutputParser(LineLimit);
                Feed(cursor, stdout);
                return CursorCliOutcomeMapper.Map(cursor.TerminalResult, cursor.TerminalResultMalformed, process, callerCancelled, digest, cursor.LineLimitExceeded, cursor.Denials);
        }
    }

    private static void Feed<TEvent>(ICliStreamParser<TEvent> parser, string stdout)
        where TEvent : ICliStreamEvent
    {
        // Fed in 7-char chunks, as the executor hands over its reads in pieces.
        for (var i = 0; i < stdout.Length; i += 7)
        {
            _ = parser.Append(stdout.Substring(i, Math.Min(7, stdout.Length - i))).Count();
        }

        _ = parser.Flush().Count();
    }
}
