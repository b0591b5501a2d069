/*
 * Runs a task against an OpenAI chat-completions endpoint in a tool-calling loop over the
 * workspace. ExecuteAsync validates the context and resolves the OPENAI_API_KEY credential in a
 * fresh DI scope. It then gives the task text to ToolLoopHarness with four workspace tools and an
 * OpenAiModelBackend, and maps the harness outcome to an AgentResult. On each turn the backend
 * converts the loop transcript to chat messages, posts them with fixed tool schemas, and parses
 * the reply into text, tool calls and token usage. Once the started notification is sent, the
 * completed notification follows whether the run succeeds, fails or is cancelled.
 */
namespace AgentOrchestrator.ExecutionPlane.Agents.OpenAiApi;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;
using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;
using AgentOrchestrator.ExecutionPlane.Processes;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The client, process executor and scope factory are primary-constructor parameters captured for
/// use in ExecuteAsync.
/// </summary>
public sealed class OpenAiApiAgent(HttpClient client, IProcessExecutor processExecutor, IServiceScopeFactory scopeFactory, OpenAiApiOptions? options = null) : IAgent
{
    private readonly OpenAiApiOptions _options = options ?? new();

    public string AgentKey => AgentDefinitions.OpenAiApi;

    public async Task<AgentResult> ExecuteAsync(AgentExecutionContext context, IAgentObserver observer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(observer);
        // Observer calls use CancellationToken.None, so start and completion are still reported
        // after the caller cancels.
        await observer.OnStartedAsync(new AgentStartedNotification(context.ExecutionId, AgentKey, DateTimeOffset.UtcNow), CancellationToken.None).ConfigureAwait(false);
        AgentResult result;
        try
        {
            // Each check short-circuits to a Failure. The agent key comparison ignores case, and
            // the settings policy returns a message only when something is unsupported.
            if (!string.Equals(context.AgentKey, AgentKey, StringComparison.OrdinalIgnoreCase)) result = AgentResult.Failure($"Unexpected AgentKey '{context.AgentKey}'.");
            else if (ApiAgentExecutionSettingsPolicy.DescribeUnsupported(context.Settings) is { } unsupported) result = AgentResult.Failure(unsupported);
            else if (!Directory.Exists(context.Workspace.RootPath)) result = AgentResult.Failure("Physical workspace root does not exist.");
            else
            {
                // The resolver comes from a per-execution scope that is disposed asynchronously
                // when this block ends.
                await using var scope = scopeFactory.CreateAsyncScope();
                var resolved = await scope.ServiceProvider.GetRequiredService<ICredentialResolver>().ResolveAsync(context.AgentResourceId, cancellationToken).ConfigureAwait(false);
                // The resolver's own failure detail is not carried into the result.
                if (resolved.IsFailure) result = AgentResult.Failure("Credential could not be resolved.");
                else
                {
                    // The credential is disposed only after the whole tool loop has finished using
                    // the key read from it.
                    using var credential = resolved.Value;
                    // A missing, empty or whitespace-only key fails before any HTTP request is
                    // made.
                    if (!credential.EnvironmentVariables.TryGetValue("OPENAI_API_KEY", out var apiKey) || string.IsNullOrWhiteSpace(apiKey)) result = AgentResult.Failure("OpenAI API requires an OPENAI_API_KEY credential.");
                    else
                    {
                        var tools = new IWorkspaceTool[] { new ReadFileTool(), new WriteFileTool(), new EditFileTool(), new BashExecTool(processExecutor) };
                        var loop = new ToolLoopHarness(new OpenAiModelBackend(client, apiKey, ResolveOptions(context.Settings)), tools);
                        // The prompt joins title and description with a newline, so "Fix bug" and
                        // "Null ref" become "Fix bug\nNull ref". File and shell tools work
                        // relative to the workspace root.
                        var outcome = await loop.RunAsync(context.Task.Title + "\n" + context.Task.Description, context.Workspace.RootPath, cancellationToken).ConfigureAwait(false);
                        result = ToolLoopOutcomeMapper.Map(outcome);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This applies only when the caller's own token was cancelled. Any other
            // OperationCanceledException, such as an HTTP timeout, falls through to the generic
            // failure.
            result = AgentResult.Cancelled("OpenAI API execution cancelled.");
        }
        catch (Exception)
        {
            // Every other exception becomes the same fixed message, and no exception text reaches
            // the result or the observer.
            result = AgentResult.Failure("OpenAI API execution failed.");
        }
        // The assistant message is sent only for a non-blank summary.
        if (!string.IsNullOrWhiteSpace(result.Summary)) await observer.OnMessageAsync(new AgentMessageNotification(context.ExecutionId, AgentMessageKind.Assistant, result.Summary, DateTimeOffset.UtcNow), CancellationToken.None).ConfigureAwait(false);
        // When Summary is null, the completion carries Error instead.
        await observer.OnCompletedAsync(new AgentCompletedNotification(context.ExecutionId, result.Status, result.Summary ?? result.Error, DateTimeOffset.UtcNow), CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// A blank override keeps the configured options. Otherwise `with` copies the record with the
    /// trimmed model, so " m1 " becomes "m1".
    /// </summary>
    private OpenAiApiOptions ResolveOptions(AgentExecutionSettings settings) =>
        string.IsNullOrWhiteSpace(settings.Model) ? _options : _options with { Model = settings.Model.Trim() };
}

/// <summary>
/// Declared as a record so ResolveOptions can derive per-execution copies with `with`.
/// </summary>
public sealed record OpenAiApiOptions
{
    public const string DefaultModel = "gpt-5";

    public string Model { get; init; } = DefaultModel;

    /// <summary>
    /// Sent as max_tokens on every request.
    /// </summary>
    public int MaxTokens { get; init; } = 4_096;
    public Uri Endpoint { get; init; } = new("https://api.openai.com/v1/chat/completions");
}

internal sealed class OpenAiModelBackend(HttpClient client, string apiKey, OpenAiApiOptions options) : IToolLoopModelBackend
{
    /// <summary>
    /// Tool schemas are built once and sent unchanged with every request. Each one declares string
    /// parameters and lists which of them are required.
    /// </summary>
    private static readonly object[] Tools =
    [
        Tool("read_file", "Read a UTF-8 file.", new { path = new { type = "string" } }, ["path"]),
        Tool("write_file", "Write a text file.", new { path = new { type = "string" }, content = new { type = "string" } }, ["path", "content"]),
        Tool("edit_file", "Replace one exact unique string in a file.", new { path = new { type = "string" }, old_text = new { type = "string" }, new_text = new { type = "string" } }, ["path", "old_text", "new_text"]),
        Tool("bash_exec", "Run a shell command in the workspace.", new { command = new { type = "string" } }, ["command"])
    ];

    public async Task<ModelTurnResponse> GetNextTurnAsync(IReadOnlyList<ToolLoopMessage> conversation, CancellationToken cancellationToken = default)
    {
        // The anonymous object serializes with the property names as written, giving the
        // snake_case fields the endpoint reads.
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { model = options.Model, max_tokens = options.MaxTokens, messages = Messages(conversation), tools = Tools }), Encoding.UTF8, "application/json")
        };
        // The key is set per request, so the shared HttpClient carries no credential.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error summaries can include it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var summary = ProviderErrorSummary.Describe("OpenAI API", (int)response.StatusCode, body);
            // Rate-limit responses become ProviderRateLimitException with a reset time read from
            // the response headers; any other non-success status becomes
            // InvalidOperationException.
            throw ProviderRateLimitException.IsRateLimitStatus(response.StatusCode, body)
                ? new ProviderRateLimitException(summary, ProviderRateLimitException.ReadResetAt(response.Headers, DateTimeOffset.UtcNow))
                : new InvalidOperationException(summary);
        }
        using var document = JsonDocument.Parse(body);
        // Only the first choice is read. GetProperty throws if choices or message is missing.
        var message = document.RootElement.GetProperty("choices")[0].GetProperty("message");
        var calls = new List<ToolCallRequest>();
        // Each tool call keeps its id, function name and the arguments as the raw JSON string the
        // API returns, not a parsed object.
        if (message.TryGetProperty("tool_calls", out var toolCalls)) foreach (var call in toolCalls.EnumerateArray()) calls.Add(new ToolCallRequest(call.GetProperty("id").GetString()!, call.GetProperty("function").GetProperty("name").GetString()!, call.GetProperty("function").GetProperty("arguments").GetString()!));
        var usage = UsageJsonReader.Read(document.RootElement, "prompt_tokens", "completion_tokens");
        // Text is null when content is absent or not a string, for example a JSON null alongside
        // tool calls.
        return new ModelTurnResponse(message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String ? content.GetString() : null, calls, usage.InputTokens, usage.OutputTokens);
    }

    /// <summary>
    /// Converts transcript entries to chat roles in order. Message types not matched here produce
    /// no entry.
    /// </summary>
    private static IEnumerable<object> Messages(IReadOnlyList<ToolLoopMessage> transcript)
    {
        foreach (var message in transcript)
        {
            // Assistant entries always carry tool_calls, which serializes as an empty array when
            // the turn had none. Tool results are linked back by tool_call_id.
            if (message is UserTaskMessage user) yield return new { role = "user", content = user.Text };
            else if (message is AssistantTurnMessage assistant) yield return new { role = "assistant", content = assistant.Text, tool_calls = assistant.ToolCalls.Select(c => new { id = c.ToolCallId, type = "function", function = new { name = c.ToolName, arguments = c.ArgumentsJson } }) };
            else if (message is ToolResultMessage result) yield return new { role = "tool", tool_call_id = result.ToolCallId, content = result.Result.Output };
        }
    }

    /// <summary>
    /// Wraps a parameter description in the function-tool shape: an object schema with its
    /// properties and required names.
    /// </summary>
    private static object Tool(string name, string description, object properties, string[] required) => new
    {
        type = "function",
        function = new { name, description, parameters = new { type = "object", properties, required } }
    };
}
