/*
 * Performs one model turn of the tool loop against the Claude Messages API. It serializes the
 * whole conversation and four fixed tool definitions into a JSON request, posts it with the API
 * key, and turns the reply's content blocks into text, tool-call requests and token counts. A
 * non-success status becomes a ProviderRateLimitException when it is recognized as rate limiting,
 * and an InvalidOperationException carrying a summary otherwise. The caller passes the full
 * transcript on every turn; the class keeps no conversation state of its own.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;

namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeApi;

internal sealed class ClaudeMessagesModelBackend(HttpClient client, string apiKey, ClaudeApiOptions options)
    : IToolLoopModelBackend
{
    public async Task<ModelTurnResponse> GetNextTurnAsync(
        IReadOnlyList<ToolLoopMessage> conversation,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Endpoint);
        request.Content = new StringContent(BuildRequest(conversation), Encoding.UTF8, "application/json");
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that the error summary can include the
        // provider's response text.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var summary = ProviderErrorSummary.Describe("Claude Messages API", (int)response.StatusCode, raw);
            // For rate limits, the reset time is read from the response headers relative to the
            // current UTC time.
            throw ProviderRateLimitException.IsRateLimitStatus(response.StatusCode, raw)
                ? new ProviderRateLimitException(summary, ProviderRateLimitException.ReadResetAt(response.Headers, DateTimeOffset.UtcNow))
                : new InvalidOperationException(summary);
        }

        using var document = JsonDocument.Parse(raw);
        var text = new StringBuilder();
        var calls = new List<ToolCallRequest>();
        // Text blocks are concatenated in order, tool_use blocks become requests carrying their
        // id, name and raw JSON input, and any other block type is ignored.
        foreach (var block in document.RootElement.GetProperty("content").EnumerateArray())
        {
            switch (block.GetProperty("type").GetString())
            {
                case "text":
                    text.Append(block.GetProperty("text").GetString());
                    break;
                case "tool_use":
                    calls.Add(new(
                        block.GetProperty("id").GetString()!,
                        block.GetProperty("name").GetString()!,
                        block.GetProperty("input").GetRawText()));
                    break;
            }
        }

        var (inputTokens, outputTokens) = UsageJsonReader.Read(document.RootElement, "input_tokens", "output_tokens");
        // Text is null when no text was produced, so a turn that only requests tools has no empty
        // string.
        return new(text.Length is 0 ? null : text.ToString(), calls, inputTokens, outputTokens);
    }

    /// <summary>
    /// Maps each transcript entry to a Messages API message and adds the tool schemas. Assistant
    /// tool calls are emitted before the assistant's text.
    /// </summary>
    private string BuildRequest(IReadOnlyList<ToolLoopMessage> transcript)
    {
        var messages = new List<object>();
        for (var i = 0; i < transcript.Count; i++)
        {
            switch (transcript[i])
            {
                case UserTaskMessage user:
                    messages.Add(new { role = "user", content = user.Text });
                    break;
                case AssistantTurnMessage assistant:
                    var content = assistant.ToolCalls.Select(call => (object)new
                    {
                        type = "tool_use",
                        id = call.ToolCallId,
                        name = call.ToolName,
                        input = JsonSerializer.Deserialize<JsonElement>(call.ArgumentsJson)
                    });
                    if (!string.IsNullOrEmpty(assistant.Text))
                        content = content.Append(new { type = "text", text = assistant.Text });
                    messages.Add(new { role = "assistant", content });
                    break;
                case ToolResultMessage:
                    var results = new List<object>();
                    // Consecutive tool results are merged into one user message. For example, with
                    // [user, assistant, result, result, assistant], at i = 2 the inner loop
                    // consumes entries 2 and 3 and stops at 4.
                    for (; i < transcript.Count && transcript[i] is ToolResultMessage result; i++)
                        results.Add(new
                        {
                            type = "tool_result",
                            tool_use_id = result.ToolCallId,
                            content = result.Result.Output,
                            is_error = !result.Result.Success
                        });
                    // This undoes the extra step so that the outer loop's increment lands on the
                    // first non-result entry (index 4 in the example).
                    i--;
                    messages.Add(new { role = "user", content = results });
                    break;
            }
        }

        // The same four tools are offered on every request, whatever the transcript contains.
        var tools = new object[]
        {
            Tool("read_file", "Read a UTF-8 file.", new { path = new { type = "string" } }, PathRequired),
            Tool("write_file", "Write a text file.", new { path = new { type = "string" }, content = new { type = "string" } }, WriteRequired),
            Tool("edit_file", "Replace one exact unique string in a file.", new
            {
                path = new { type = "string" },
                old_text = new { type = "string" },
                new_text = new { type = "string" }
            }, EditRequired),
            Tool("bash_exec", "Run a shell command in the workspace.", new
            {
                command = new { type = "string" },
                timeout_seconds = new { type = "integer", minimum = 1 }
            }, CommandRequired)
        };
        return JsonSerializer.Serialize(new { model = options.Model, max_tokens = options.MaxTokens, messages, tools });
    }

    /// <summary>
    /// Wraps the properties and required names in an object-typed JSON Schema, which becomes the
    /// tool's input_schema.
    /// </summary>
    private static object Tool(string name, string description, object properties, string[] required) =>
        new
        {
            name,
            description,
            input_schema = new { type = "object", properties, required }
        };

    /// <summary>
    /// The required-field lists are shared across all requests instead of being rebuilt for each
    /// call.
    /// </summary>
    private static readonly string[] PathRequired = ["path"];
    private static readonly string[] WriteRequired = ["path", "content"];
    private static readonly string[] EditRequired = ["path", "old_text", "new_text"];
    private static readonly string[] CommandRequired = ["command"];
}
