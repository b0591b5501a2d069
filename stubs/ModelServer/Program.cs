// Stand-in for the model servers that the coding CLIs (claude, codex, copilot) and the claude-api and
// openai-api agents call, which cannot be reached from here: Anthropic Messages (plain and `stream: true`),
// OpenAI chat completions (plain and streamed) and OpenAI Responses (plain and streamed), on loopback.
// Every reply is computed from the request: a text answer derived from the last user prompt; when the
// prompt asks for a file (`write a file named NAME containing "TEXT"`) and the request offers a write,
// create, patch or shell tool, a call of that tool with those arguments; once the tool's result comes
// back, a final answer that mentions it. GET /stub/state lists what was asked and answered.
// Start: dotnet run --project stubs/ModelServer -- --urls http://127.0.0.1:5200 [--dumpDir <dir>]
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Answers Anthropic Messages, OpenAI chat completions and OpenAI Responses requests with
// rule-based replies rather than a model. Conversation.Decide picks each reply from the request
// alone, Wire writes it in the matching format, and every request is queued in received for GET
// /stub/state. Unlike the services, the stub does not check required fields. The key, the model
// name and the sampling settings never change the answer.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();
var received = new ConcurrentQueue<JsonObject>();
var dumpDir = app.Configuration["dumpDir"];
var sequence = 0;

app.MapPost("/{**path}", async (HttpContext http, string path) =>
{
    // Unlike the services, which answer 400 when a required field such as Anthropic's max_tokens
    // is absent, the stub accepts any JSON object body, and a non-object body becomes an empty
    // object.
    var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? [];
    var number = Interlocked.Increment(ref sequence);
    if (dumpDir is not null)
    {
        Directory.CreateDirectory(dumpDir);
        await File.WriteAllTextAsync(Path.Combine(dumpDir, $"{number:D4}-{path.Replace('/', '_')}.json"), body.ToJsonString());
    }
    var api = path.EndsWith("messages") ? "anthropic"
        : path.EndsWith("chat/completions") ? "chat" : path.EndsWith("responses") ? "responses" : null;
    if (api is null)
    {
        Record(number, path, body, http, null);
        return Results.NotFound(new { error = new { type = "not_found", message = $"The stand-in model server has no POST /{path}." } });
    }
    var turn = api == "anthropic" ? Conversation.FromAnthropic(body) : api == "chat" ? Conversation.FromChat(body) : Conversation.FromResponses(body);
    // Sampling settings and max_tokens are ignored, so a reply is never cut short with a
    // max_tokens or length stop reason, as the services can do.
    var reply = Conversation.Decide(turn);
    Record(number, path, body, http, reply);
    // Any model name is accepted and echoed back, whereas the services refuse models they do not
    // offer.
    var model = (string?)body["model"] ?? "stub-model";
    var usage = (Input: Tokens(body.ToJsonString()), Output: Tokens((reply.Text ?? "") + reply.Call?.Arguments));
    var stream = body["stream"]?.GetValueKind() == JsonValueKind.True;
    if (api == "anthropic") await Wire.Anthropic(http.Response, model, reply, usage, stream);
    else if (api == "chat") await Wire.Chat(http.Response, model, reply, usage, stream, body["stream_options"]?["include_usage"]?.GetValueKind() == JsonValueKind.True);
    else await Wire.Responses(http.Response, model, reply, usage, stream);
    return Results.Empty;
});

// The CLIs call nothing else at start (checked: claude -p, codex exec, copilot -p offline); any other call is recorded and refused.
app.MapGet("/{**path}", (HttpContext http, string path) =>
{
    if (path == "stub/state") return Results.Json(new { requests = received.ToArray() });
    received.Enqueue(new JsonObject { ["at"] = DateTimeOffset.UtcNow, ["path"] = "GET /" + path + http.Request.QueryString });
    // Endpoints the services do offer over GET, such as the model list, also get 404 here.
    return Results.NotFound();
});

app.Run();

void Record(int number, string path, JsonObject body, HttpContext http, Reply? reply)
{
    // The key is only recorded. The services reject a missing or invalid key with 401, but this
    // stub never does.
    var key = http.Request.Headers["x-api-key"].FirstOrDefault() ?? http.Request.Headers.Authorization.FirstOrDefault()?.Replace("Bearer ", "");
    received.Enqueue(new JsonObject
    {
        ["sequence"] = number, ["at"] = DateTimeOffset.UtcNow, ["path"] = "/" + path, ["model"] = (string?)body["model"],
        ["stream"] = body["stream"]?.GetValueKind() == JsonValueKind.True, ["apiKey"] = key,
        ["tools"] = Conversation.Tools(body).Count, ["reply"] = reply?.Call is { } call ? $"tool {call.Name} {call.Arguments}" : reply?.Text,
    });
}

// A rough estimate rather than the services' tokenizer counts: 400 characters give 400 / 4 + 1 =
// 101.
static int Tokens(string text) => text.Length / 4 + 1;

sealed record Tool(string Name, JsonObject? Schema, string Kind);
sealed record Turn(List<Tool> Tools, List<string> UserTexts, string? ToolResult, string AllText, int AssistantTurns);
sealed record Call(string Id, string Name, string Arguments, string Kind);
sealed record Reply(string? Text, Call? Call);

static partial class Conversation
{
    public static List<Tool> Tools(JsonObject request) => (request["tools"] as JsonArray ?? []).OfType<JsonObject>()
        .Select(t => (t["function"] ?? t["custom"]) is JsonObject f
            ? new Tool((string)f["name"]!, f["parameters"] as JsonObject, (string?)t["type"] ?? "function")
            : new Tool((string?)t["name"] ?? (string)t["type"]!, (t["input_schema"] ?? t["parameters"]) as JsonObject, (string?)t["type"] ?? "function"))
        .ToList();

    /// <summary>Anthropic messages: text blocks of user turns, tool_result blocks, assistant turns.</summary>
    public static Turn FromAnthropic(JsonObject request) => Build(request, Text(request["system"]),
        (request["messages"] as JsonArray ?? []).OfType<JsonObject>().SelectMany(m => m["content"] is JsonArray blocks
            ? blocks.OfType<JsonObject>().Select(b => ((string?)b["type"] == "tool_result" ? "tool" : (string?)m["role"], Text(b["content"] ?? b["text"])))
            : [((string?)m["role"], Text(m["content"]))]));

    /// <summary>Chat completions messages: roles user, assistant, tool, system.</summary>
    public static Turn FromChat(JsonObject request) => Build(request, "",
        (request["messages"] as JsonArray ?? []).OfType<JsonObject>().Select(m => ((string?)m["role"], Text(m["content"]))));

    /// <summary>Responses input items: messages by role, *_call items as assistant turns, *_output items as tool results.</summary>
    public static Turn FromResponses(JsonObject request) => Build(request, Text(request["instructions"]), request["input"] is JsonArray items
        ? items.OfType<JsonObject>().Select(i => ((string?)i["type"] ?? "") switch
        {
            var type when type.EndsWith("_output") => ("tool", Text(i["output"])),
            var type when type.EndsWith("_call") => ("assistant", ""),
            _ => ((string?)i["role"], Text(i["content"])),
        })
        : [("user", Text(request["input"]))]);

    /// <summary>Only what follows the last assistant turn is this turn's prompt or tool result.</summary>
    static Turn Build(JsonObject request, string system, IEnumerable<(string? Role, string Text)> entries)
    {
        var all = entries.ToList();
        var current = all.Skip(all.FindLastIndex(e => e.Role == "assistant") + 1).ToList();
        return new(Tools(request), current.Where(e => e.Role == "user").Select(e => e.Text).ToList(),
            current.LastOrDefault(e => e.Role == "tool").Text, system + "\n" + string.Join("\n", all.Select(e => e.Text)), all.Count(e => e.Role == "assistant"));
    }

    /// <summary>Plain text of a string, of an array of text parts, or of any other JSON value.</summary>
    static string Text(JsonNode? node) => node switch
    {
        null => "",
        JsonValue value when value.GetValueKind() == JsonValueKind.String => (string)value!,
        JsonArray parts => string.Join("\n", parts.Select(p => p is JsonObject o && o["text"] is { } t ? (string?)t : Text(p))),
        JsonObject o when o["text"] is { } t => (string?)t ?? "",
        _ => node.ToJsonString(),
    };

    public static Reply Decide(Turn turn)
    {
        if (turn.ToolResult is { } result)
            return new($"Done: the tool call finished and reported: {Short(result, 300)}", null);
        var prompt = turn.UserTexts.Select(t => Tags().Replace(t, "").Trim()).LastOrDefault(t => t.Length > 0) ?? "";
        var ask = turn.UserTexts.Select(t => FileAsk().Match(t)).LastOrDefault(m => m.Success);
        // A conversation that already went round many times gets a text answer, so a client never loops on this server.
        if (ask is not null && turn.AssistantTurns < 10 && !ask.Groups["name"].Value.Contains("..")
            && ChooseCall(turn, ask.Groups["name"].Value.TrimStart('/'), ask.Groups["content"].Value.Trim(), WorkingDirectory(turn.AllText)) is { } call)
            return new($"I will write {ask.Groups["name"].Value} with {call.Name}.", call);
        return new($"Stand-in model answer to \"{Short(prompt, 200)}\" ({prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length} words).", null);
    }

    static readonly string[] PathKeys = ["file_path", "path", "filePath", "filename", "file_name", "file", "target_file"];
    static readonly string[] ContentKeys = ["content", "contents", "file_text", "fileText", "text", "new_content"];
    static readonly string[] CommandKeys = ["command", "cmd"];

    static Call? ChooseCall(Turn turn, string name, string content, string? cwd)
    {
        var path = cwd is null ? name : cwd.TrimEnd('/') + "/" + name;
        var id = "call_" + Guid.NewGuid().ToString("N")[..20];
        foreach (var tool in turn.Tools.Where(t => Regex.IsMatch(t.Name, "write|create", RegexOptions.IgnoreCase)))
            if (Key(tool, PathKeys) is { } pathKey && Key(tool, ContentKeys) is { } contentKey)
                return new(id, tool.Name, Arguments(tool, new() { [pathKey] = path, [contentKey] = content }), "function");
        if (turn.Tools.FirstOrDefault(t => t.Kind == "custom" && t.Name.Contains("patch")) is { } patch)
            return new(id, patch.Name, $"*** Begin Patch\n*** Add File: {name}\n+{content}\n*** End Patch\n", "custom");
        foreach (var tool in turn.Tools.Where(t => Regex.IsMatch(t.Name, "bash|shell|exec|command|terminal", RegexOptions.IgnoreCase)))
            if (Key(tool, CommandKeys) is { } commandKey)
                return new(id, tool.Name, Arguments(tool, new() { [commandKey] = $"printf '%s\\n' {Quote(content)} > {Quote(name)}" }), "function");
        return null;
    }

    static string? Key(Tool tool, string[] names) => tool.Schema?["properties"] is JsonObject properties
        ? names.FirstOrDefault(properties.ContainsKey) : null;

    /// <summary>The chosen values, plus a plain value for each other required property of the schema.</summary>
    static string Arguments(Tool tool, JsonObject values)
    {
        foreach (var required in (tool.Schema?["required"] as JsonArray ?? []).Select(r => (string)r!).Where(r => !values.ContainsKey(r)))
        {
            var property = tool.Schema?["properties"]?[required];
            values[required] = (string?)property?["type"] switch
            {
                "boolean" => false,
                "integer" or "number" => (int?)property?["minimum"] ?? 30,
                _ => "Write the requested file",
            };
        }
        return values.ToJsonString();
    }

    static string? WorkingDirectory(string text) =>
        WorkingDirectoryPattern().Match(text) is { Success: true } match ? match.Groups["dir"].Value.TrimEnd('.', ',', ';') : null;

    static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
    static string Short(string text, int length) { text = text.Trim().ReplaceLineEndings(" "); return text.Length <= length ? text : text[..length] + "…"; }

    [GeneratedRegex(@"(?:write|create)\s+(?:a\s+|the\s+)?(?:new\s+)?file\s+(?:named\s+|called\s+)?[`""']?(?<name>\w[\w.\-/]*)[`""']?\s*,?\s*(?:containing|that contains|with(?:\s+the)?\s+(?:content|contents|text))\s*:?\s*(?:""(?<content>[^""]*)""|'(?<content>[^']*)'|`(?<content>[^`]*)`|(?<content>[^\n]+))", RegexOptions.IgnoreCase)]
    private static partial Regex FileAsk();
    [GeneratedRegex(@"<cwd>\s*(?<dir>/[^<\s]*)\s*</cwd>|working directory(?: is)?:?\s*`?(?<dir>/[^\s`<""']*)", RegexOptions.IgnoreCase)]
    private static partial Regex WorkingDirectoryPattern();
    [GeneratedRegex(@"<([\w-]+)>[\s\S]*?</\1>")]
    private static partial Regex Tags();
}

/// <summary>Writes a reply in each API's wire format, plain JSON or server-sent events.</summary>
static class Wire
{
    static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..24];

    static async Task Event(HttpResponse response, string? name, object data)
    {
        if (!response.HasStarted) { response.ContentType = "text/event-stream"; response.Headers.CacheControl = "no-cache"; }
        await response.WriteAsync((name is null ? "" : $"event: {name}\n") + $"data: {(data as string ?? JsonSerializer.Serialize(data))}\n\n");
        await response.Body.FlushAsync();
    }

    public static async Task Anthropic(HttpResponse response, string model, Reply reply, (int Input, int Output) usage, bool stream)
    {
        var blocks = new List<JsonObject>();
        if (reply.Text is not null) blocks.Add(new() { ["type"] = "text", ["text"] = reply.Text });
        if (reply.Call is { } call) blocks.Add(new() { ["type"] = "tool_use", ["id"] = "toolu_" + call.Id[5..], ["name"] = call.Name, ["input"] = JsonNode.Parse(call.Arguments) });
        var stop = reply.Call is null ? "end_turn" : "tool_use";
        var id = NewId("msg_");
        if (!stream)
        {
            await response.WriteAsJsonAsync(new { id, type = "message", role = "assistant", model, content = blocks, stop_reason = stop, stop_sequence = (string?)null, usage = new { input_tokens = usage.Input, output_tokens = usage.Output } });
            return;
        }
        await Event(response, "message_start", new { type = "message_start", message = new { id, type = "message", role = "assistant", model, content = Array.Empty<object>(), stop_reason = (string?)null, stop_sequence = (string?)null, usage = new { input_tokens = usage.Input, output_tokens = 1 } } });
        for (var index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            var isText = (string?)block["type"] == "text";
            var start = isText ? new JsonObject { ["type"] = "text", ["text"] = "" } : new JsonObject { ["type"] = "tool_use", ["id"] = block["id"]!.DeepClone(), ["name"] = block["name"]!.DeepClone(), ["input"] = new JsonObject() };
            await Event(response, "content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = index, ["content_block"] = start });
            // Each block goes out in a single delta, where the services split text and tool input
            // over many deltas. The services also interleave ping events, which this stub never
            // sends.
            var delta = isText ? new JsonObject { ["type"] = "text_delta", ["text"] = block["text"]!.DeepClone() } : new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = block["input"]!.ToJsonString() };
            await Event(response, "content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = index, ["delta"] = delta });
            await Event(response, "content_block_stop", new { type = "content_block_stop", index });
        }
        await Event(response, "message_delta", new { type = "message_delta", delta = new { stop_reason = stop, stop_sequence = (string?)null }, usage = new { input_tokens = usage.Input, output_tokens = usage.Output } });
        await Event(response, "message_stop", new { type = "message_stop" });
    }

    public static async Task Chat(HttpResponse response, string model, Reply reply, (int Input, int Output) usage, bool stream, bool streamUsage)
    {
        var id = NewId("chatcmpl-");
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var calls = reply.Call is { } call ? new JsonArray(call.Kind == "custom"
            ? new JsonObject { ["index"] = 0, ["id"] = call.Id, ["type"] = "custom", ["custom"] = new JsonObject { ["name"] = call.Name, ["input"] = call.Arguments } }
            : new JsonObject { ["index"] = 0, ["id"] = call.Id, ["type"] = "function", ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.Arguments } }) : null;
        var finish = calls is null ? "stop" : "tool_calls";
        var counts = new { prompt_tokens = usage.Input, completion_tokens = usage.Output, total_tokens = usage.Input + usage.Output };
        if (!stream)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Text };
            if (calls is not null) message["tool_calls"] = calls;
            await response.WriteAsJsonAsync(new { id, @object = "chat.completion", created, model, choices = new[] { new { index = 0, message, finish_reason = finish } }, usage = counts });
            return;
        }
        object Chunk(JsonObject delta, string? reason) => new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta, finish_reason = reason } } };
        await Event(response, null, Chunk(new() { ["role"] = "assistant", ["content"] = "" }, null));
        // The whole text is one chunk, where the services stream it over many chunks.
        if (reply.Text is not null) await Event(response, null, Chunk(new() { ["content"] = reply.Text }, null));
        if (calls is not null) await Event(response, null, Chunk(new() { ["tool_calls"] = calls }, null));
        await Event(response, null, Chunk(new(), finish));
        if (streamUsage) await Event(response, null, new { id, @object = "chat.completion.chunk", created, model, choices = Array.Empty<object>(), usage = counts });
        await Event(response, null, "[DONE]");
    }

    public static async Task Responses(HttpResponse response, string model, Reply reply, (int Input, int Output) usage, bool stream)
    {
        var items = new List<JsonObject>();
        if (reply.Text is not null)
            items.Add(new() { ["type"] = "message", ["id"] = NewId("msg_"), ["status"] = "completed", ["role"] = "assistant", ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = reply.Text, ["annotations"] = new JsonArray() }) });
        if (reply.Call is { } call)
            items.Add(call.Kind switch
            {
                "custom" => new() { ["type"] = "custom_tool_call", ["id"] = NewId("ctc_"), ["call_id"] = call.Id, ["name"] = call.Name, ["input"] = call.Arguments, ["status"] = "completed" },
                _ => new() { ["type"] = "function_call", ["id"] = NewId("fc_"), ["call_id"] = call.Id, ["name"] = call.Name, ["arguments"] = call.Arguments, ["status"] = "completed" },
            });
        var id = NewId("resp_");
        JsonObject Body(string status, JsonArray output) => new()
        {
            ["id"] = id, ["object"] = "response", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["status"] = status, ["model"] = model, ["output"] = output,
            ["usage"] = status == "completed" ? JsonNode.Parse(JsonSerializer.Serialize(new { input_tokens = usage.Input, input_tokens_details = new { cached_tokens = 0 }, output_tokens = usage.Output, output_tokens_details = new { reasoning_tokens = 0 }, total_tokens = usage.Input + usage.Output })) : null,
        };
        if (!stream)
        {
            await response.WriteAsJsonAsync(Body("completed", new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray())));
            return;
        }
        var number = 0;
        async Task Send(string type, JsonObject data) { data["type"] = type; data["sequence_number"] = number++; await Event(response, type, data); }
        await Send("response.created", new() { ["response"] = Body("in_progress", []) });
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            await Send("response.output_item.added", new() { ["output_index"] = index, ["item"] = item.DeepClone() });
            // Only one text delta is sent. The services also emit content_part and
            // output_text.done events around it and stream function call arguments as delta
            // events, which this stub omits.
            if ((string?)item["type"] == "message")
                await Send("response.output_text.delta", new() { ["item_id"] = item["id"]!.DeepClone(), ["output_index"] = index, ["content_index"] = 0, ["delta"] = reply.Text });
            await Send("response.output_item.done", new() { ["output_index"] = index, ["item"] = item.DeepClone() });
        }
        await Send("response.completed", new() { ["response"] = Body("completed", new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray())) });
    }
}
