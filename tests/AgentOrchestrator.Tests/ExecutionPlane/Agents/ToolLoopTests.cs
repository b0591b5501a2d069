/*
 * Runs the tool-loop harness and both API agents against a temporary workspace. Model turns come
 * from a script or from a fake HTTP handler. The tests check that the file and shell tools act
 * inside the workspace and refuse paths that leave it, that the turn budget stops an endless
 * model, and that the loop result maps to an agent completion. Each API agent is driven by its
 * handler for one tool call, then gets a 429 whose retry-after becomes the rate-limit reset time.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Agents.ClaudeApi;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Agents.OpenAiApi;
using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;
using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;
using AgentOrchestrator.ExecutionPlane.Coordination;
using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Workspaces;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.Tests.ExecutionPlane.Agents;

public sealed class ToolLoopTests : IDisposable
{
    /// <summary>
    /// The workspace is a subdirectory of this temporary base, so a file in the base lies just
    /// outside the workspace.
    /// </summary>
    private readonly string _base = Directory.CreateTempSubdirectory("ao-toolloop-").FullName;
    private readonly string _root;

    public ToolLoopTests() => _root = Directory.CreateDirectory(Path.Combine(_base, "ws")).FullName;

    /// <summary>
    /// Removes the base and everything the tests wrote under it.
    /// </summary>
    public void Dispose() => Directory.Delete(_base, recursive: true);

    [Fact]
    public async Task Each_tool_works_inside_the_workspace_and_a_path_escape_is_refused()
    {
        File.WriteAllText(Path.Combine(_base, "outside.txt"), "secret");
        // Six tool calls and then a final answer carrying 5 input and 2 output tokens. The last
        // two calls try a parent-relative path and an absolute path.
        var backend = new ScriptedBackend(
            Call("write_file", new { path = "src/a.txt", content = "hello world" }),
            Call("edit_file", new { path = "src/a.txt", old_text = "world", new_text = "there" }),
            Call("read_file", new { path = "src/a.txt" }),
            Call("bash_exec", new { command = "cat src/a.txt; exit 3" }),
            Call("read_file", new { path = "../outside.txt" }),
            Call("write_file", new { path = "/tmp/ao-escape.txt", content = "x" }),
            ModelTurnResponse.Done("finished https://github.com/o/r/pull/1", 5, 2));
        var harness = new ToolLoopHarness(backend, [new ReadFileTool(), new WriteFileTool(), new EditFileTool(), new BashExecTool(new LocalProcessExecutor())]);

        var result = await harness.RunAsync("task", _root);

        Assert.Equal(ToolLoopOutcome.Completed, result.Outcome);
        Assert.Equal("hello there", File.ReadAllText(Path.Combine(_root, "src", "a.txt")));
        // Tool results appear in call order, so index 2 is the read and index 3 is the shell
        // command.
        var outputs = result.Transcript.OfType<ToolResultMessage>().Select(m => m.Result).ToArray();
        Assert.Equal("hello there", outputs[2].Output);
        // A nonzero exit is reported as a command failure, with both the output and the exit code
        // in the text.
        Assert.Equal(ToolFailureKind.CommandReportedFailure, outputs[3].FailureKind);
        Assert.Contains("hello there", outputs[3].Output);
        Assert.Contains("exit code: 3", outputs[3].Output);
        Assert.Contains("escapes the workspace root", outputs[4].Output);
        Assert.Contains("must be relative", outputs[5].Output);
        // The absolute path was refused before anything was written there.
        Assert.False(File.Exists("/tmp/ao-escape.txt"));
        // Only the two refused path calls count as failed tool calls; the shell command's exit
        // code 3 does not.
        Assert.Equal(["read_file", "write_file"], result.FailedToolCalls.Select(f => f.ToolName));
        Assert.Equal((5, 2), (result.InputTokens, result.OutputTokens));
        var mapped = ToolLoopOutcomeMapper.Map(result);
        Assert.Equal(AgentCompletionStatus.Succeeded, mapped.Status);
        // The mapper takes the pull request URL from the final answer text.
        Assert.Equal("https://github.com/o/r/pull/1", mapped.Artifacts?.PullRequestUrl);
    }

    [Fact]
    public async Task A_model_that_keeps_calling_tools_fails_once_the_turn_budget_is_spent()
    {
        // Three scripted tool calls against a budget of two turns, so the third is never asked
        // for.
        var backend = new ScriptedBackend(Enumerable.Repeat(Call("read_file", new { path = "missing.txt" }), 3).ToArray());
        var harness = new ToolLoopHarness(backend, [new ReadFileTool()], new ToolLoopOptions { MaxTurns = 2 });

        var result = await harness.RunAsync("task", _root);

        Assert.Equal(ToolLoopOutcome.BudgetExceeded, result.Outcome);
        Assert.Equal(2, backend.Calls);
        var mapped = ToolLoopOutcomeMapper.Map(result);
        Assert.Equal(AgentCompletionStatus.Failed, mapped.Status);
        Assert.Contains("maximum turn budget", mapped.Error);
    }

    public static TheoryData<string> ApiAgents => ["claude-api", "openai-api"];

    /// <summary>Each API agent against a loopback-style handler that answers in its provider's format.</summary>
    [Theory]
    [MemberData(nameof(ApiAgents))]
    public async Task An_api_agent_drives_its_model_through_the_tool_loop_and_maps_a_rate_limit(string agentKey)
    {
        // On the first request the conversation holds only the task, so the handler answers with a
        // write_file call. Any later request gets null, which makes the handler return a 429.
        var claude = agentKey == "claude-api";
        var endpoint = new Uri("http://127.0.0.1:5999/v1/" + agentKey);
        var handler = new ProviderHandler(request =>
        {
            Assert.Equal(endpoint, request.RequestUri);
            var body = JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result).RootElement;
            var turns = body.GetProperty("messages").GetArrayLength();
            if (turns == 1)
            {
                // The written content includes the model name from the request body, which proves
                // the configured model "m1" reached the provider.
                var arguments = JsonSerializer.Serialize(new { path = "out.txt", content = "from " + body.GetProperty("model").GetString() });
                // Claude's format nests the arguments as a JSON object. OpenAI's carries them as a
                // JSON string, hence the second serialization.
                return claude
                    ? $$$"""{"content":[{"type":"tool_use","id":"t1","name":"write_file","input":{{{arguments}}}}],"usage":{"input_tokens":3,"output_tokens":1}}"""
                    : $$$"""{"choices":[{"message":{"content":null,"tool_calls":[{"id":"t1","type":"function","function":{"name":"write_file","arguments":{{{JsonSerializer.Serialize(arguments)}}}}}]}}],"usage":{"prompt_tokens":3,"completion_tokens":1}}""";
            }

            return null;
        });
        // Each agent reads its key from the environment variable its provider uses.
        var credential = new FixedCredential(claude ? "ANTHROPIC_API_KEY" : "OPENAI_API_KEY");
        var services = new ServiceCollection().AddSingleton<ICredentialResolver>(credential).BuildServiceProvider();
        IAgent agent = claude
            ? new ClaudeApiAgent(new HttpClient(handler), new LocalProcessExecutor(), services.GetRequiredService<IServiceScopeFactory>(), new ClaudeApiOptions { Endpoint = endpoint, Model = "m1" })
            : new OpenAiApiAgent(new HttpClient(handler), new LocalProcessExecutor(), services.GetRequiredService<IServiceScopeFactory>(), new OpenAiApiOptions { Endpoint = endpoint, Model = "m1" });
        var context = new AgentExecutionContext(Guid.NewGuid(), Guid.NewGuid(), agentKey, AgentTaskSnapshot.Create(Guid.NewGuid(), "Write out.txt"),
            new PhysicalWorkspace(Guid.NewGuid(), Guid.NewGuid(), _root, Array.Empty<WorkspaceRepositoryBinding>(), new Dictionary<Guid, string>(), new Dictionary<Guid, string>()));

        var result = await agent.ExecuteAsync(context, NullAgentObserver.Instance);

        Assert.Equal("from m1", File.ReadAllText(Path.Combine(_root, "out.txt")));
        // The handler saw the resolved key, whether sent as x-api-key or as a bearer token.
        Assert.Equal("secret-key", handler.Key);
        Assert.Equal(AgentCompletionStatus.Failed, result.Status);
        Assert.NotNull(result.RateLimit);
        // A retry-after of 30 seconds becomes a reset time about 30 seconds from now, allowed 10
        // seconds of slack.
        Assert.Equal(DateTimeOffset.UtcNow.AddSeconds(30), result.RateLimit!.ResetAt!.Value, TimeSpan.FromSeconds(10));
        Assert.Contains("HTTP 429: slow down", result.Error);
        // The input tokens come from the one successful turn, since the 429 reply carries no
        // usage.
        Assert.Equal(3, result.InputTokens);
    }

    /// <summary>
    /// A tool-calling turn with empty text and a single call under a fresh id.
    /// </summary>
    private static ModelTurnResponse Call(string tool, object arguments) =>
        ModelTurnResponse.WithToolCalls("", [new ToolCallRequest(Guid.NewGuid().ToString("N"), tool, JsonSerializer.Serialize(arguments))]);

    /// <summary>
    /// Hands out the scripted turns in order and counts how many were asked for; asking past the
    /// end throws.
    /// </summary>
    private sealed class ScriptedBackend(params ModelTurnResponse[] turns) : IToolLoopModelBackend
    {
        public int Calls { get; private set; }

        public Task<ModelTurnResponse> GetNextTurnAsync(IReadOnlyList<ToolLoopMessage> conversation, CancellationToken cancellationToken = default) =>
            Task.FromResult(turns[Calls++]);
    }

    /// <summary>Answers with the reply <c>reply</c> computes, or a 429 rate-limit error when it returns null.</summary>
    private sealed class ProviderHandler(Func<HttpRequestMessage, string?> reply) : HttpMessageHandler
    {
        public string? Key { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Claude sends the key in an x-api-key header and OpenAI as the Authorization
            // parameter, so either is recorded.
            Key = request.Headers.TryGetValues("x-api-key", out var keys) ? keys.Single() : request.Headers.Authorization?.Parameter;
            var body = reply(request);
            var response = body is null
                ? new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Content = new StringContent("""{"error":{"type":"rate_limit_error","message":"slow down"}}""") }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            // The retry-after header is only added to the 429 reply.
            if (body is null) response.Headers.Add("retry-after", "30");
            return Task.FromResult(response);
        }
    }

    private sealed class FixedCredential(string variable) : ICredentialResolver
    {
        /// <summary>
        /// Always resolves to an API key credential that sets the one given variable to
        /// "secret-key".
        /// </summary>
        public Task<Result<CredentialMaterial>> ResolveAsync(Guid agentResourceId, CancellationToken cancellationToken = default) =>
            Task.FromResult(Result.Success(CredentialMaterial.FromEnvironmentOverrides(CredentialKind.ApiKey, new Dictionary<string, string> { [variable] = "secret-key" })));
    }
}
