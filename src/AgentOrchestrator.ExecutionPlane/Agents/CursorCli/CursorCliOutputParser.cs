namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

using System.Text.Json;
using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// Line-buffered parser for <c>cursor-agent -p --output-format stream-json</c> stdout, one JSON object per line:
/// <list type="bullet">
/// <item><c>{"type":"system","subtype":"init","session_id":"…"}</c> → progress; any line's <c>session_id</c> is kept;</item>
/// <item><c>{"type":"assistant","message":{"content":[{"type":"text","text":"…"}]}}</c> → assistant message;</item>
/// <item><c>{"type":"tool_call","subtype":"started"|"completed","call_id":"…","tool_call":{"&lt;name&gt;ToolCall":{"args":{…},"result":{"success":{…}}}}}</c>
/// → tool progress when started, a tool message when completed; a <c>result</c> holding <c>rejected</c> is a denial;</item>
/// <item><c>{"type":"result","subtype":"success","is_error":false,"result":"…","session_id":"…"}</c> → the terminal result (the last valid one wins);</item>
/// <item><c>user</c> and <c>thinking</c> lines are ignored, other types are Unknown.</item>
/// </list>
/// Never throws for malformed input; a line over the limit latches the parser off.
/// </summary>
public sealed class CursorCliOutputParser : ICliStreamParser<CursorCliStreamEvent>
{
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
    };

    private readonly int _maxJsonLineBytes;
    private readonly JsonLineBuffer _lineBuffer;
    private readonly List<string> _diagnostics = [];
    private readonly List<CursorCliPermissionDenial> _denials = [];

    public CursorCliOutputParser(int maxJsonLineBytes = CursorCliOptions.DefaultMaxJsonLineBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxJsonLineBytes, 1);
        _maxJsonLineBytes = maxJsonLineBytes;
        _lineBuffer = new JsonLineBuffer(maxJsonLineBytes);
    }

    int ICliStreamParser<CursorCliStreamEvent>.MaxLineBytes => _maxJsonLineBytes;

    public string? SessionId { get; private set; }

    public CursorCliTerminalResult? TerminalResult { get; private set; }

    public bool TerminalResultMalformed { get; private set; }

    public bool LineLimitExceeded { get; private set; }

    public IReadOnlyList<CursorCliPermissionDenial> Denials => _denials;

    public IReadOnlyList<string> Diagnostics => _diagnostics;

    public IEnumerable<CursorCliStreamEvent> Append(string text)
    {
        if (LineLimitExceeded || string.IsNullOrEmpty(text))
            yield break;

        _lineBuffer.Append(text);
        foreach (var evt in Drain(flushRemainder: false))
            yield return evt;
    }

    /// <summary>Parses a final unterminated line after EOF.</summary>
    public IEnumerable<CursorCliStreamEvent> Flush()
    {
        if (LineLimitExceeded)
            yield break;

        foreach (var evt in Drain(flushRemainder: true))
            yield return evt;
    }

    private IEnumerable<CursorCliStreamEvent> Drain(bool flushRemainder)
    {
        while (_lineBuffer.TryTakeLine(out var line, out var exceedsLimit))
        {
            // Lines behind an oversized one are not parsed: the stream boundary can no longer be trusted.
            if (exceedsLimit)
            {
                yield return MarkLineLimitExceeded();
                yield break;
            }

            if (line.Length > 0)
                yield return ParseLine(line);
        }

        if (_lineBuffer.ExceedsLimit)
        {
            yield return MarkLineLimitExceeded();
        }
        else if (flushRemainder && !_lineBuffer.IsEmpty)
        {
            var remainder = _lineBuffer.TakeRemainder();
            if (remainder.Length > 0)
                yield return ParseLine(remainder);
        }
    }

    private CursorCliStreamEvent MarkLineLimitExceeded()
    {
        LineLimitExceeded = true;
        _diagnostics.Add("jsonl_line_limit_exceeded");
        _lineBuffer.Clear();
        return Malformed($"JSONL line exceeded MaxJsonLineBytes ({_maxJsonLineBytes}).");
    }

    private CursorCliStreamEvent ParseLine(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0)
            return new CursorCliStreamEvent { Kind = CursorCliEventKind.Ignored, Diagnostic = "empty_line" };

        if (trimmed[0] != '{')
        {
            _diagnostics.Add("stdout_noise_non_object");
            return Malformed("Non-JSON-object stdout line ignored.");
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(trimmed, JsonOptions);
        }
        catch (JsonException)
        {
            // A broken line that still names a result means the run's final result is malformed, not missing.
            if (trimmed.Contains("\"type\":\"result\"", StringComparison.Ordinal) ||
                trimmed.Contains("\"type\": \"result\"", StringComparison.Ordinal))
            {
                TerminalResultMalformed = true;
                _diagnostics.Add("malformed_terminal_result");
                return Malformed("Malformed terminal result JSON.");
            }

            _diagnostics.Add("malformed_intermediate_json");
            return Malformed("Malformed intermediate JSON.");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                _diagnostics.Add("stdout_noise_non_object");
                return Malformed("Non-object JSON stdout line ignored.");
            }

            if (GetString(root, "session_id") is { Length: > 0 } sessionId)
                SessionId = sessionId;

            var type = GetString(root, "type");
            var subtype = GetString(root, "subtype");
            switch (type)
            {
                case "result":
                    return ParseResult(root, subtype);
                case "system":
                    return new CursorCliStreamEvent
                    {
                        Kind = CursorCliEventKind.System,
                        Type = type,
                        Subtype = subtype,
                        ProgressText = subtype == "init" ? "Cursor session initialized" : subtype is null ? null : $"Cursor system/{subtype}",
                    };
                case "assistant":
                    var text = ExtractAssistantText(root);
                    return text is null
                        ? new CursorCliStreamEvent { Kind = CursorCliEventKind.Ignored, Type = type }
                        : new CursorCliStreamEvent
                        {
                            Kind = CursorCliEventKind.Assistant,
                            Type = type,
                            MessageText = text,
                            MessageKind = AgentMessageKind.Assistant,
                        };
                case "tool_call":
                    return ParseToolCall(root, subtype);
                case "user":
                case "thinking":
                    return new CursorCliStreamEvent { Kind = CursorCliEventKind.Ignored, Type = type };
                case null:
                    _diagnostics.Add("malformed_intermediate_json");
                    return Malformed("Missing type field.");
                default:
                    return new CursorCliStreamEvent { Kind = CursorCliEventKind.Unknown, Type = type, Subtype = subtype };
            }
        }
    }

    private CursorCliStreamEvent ParseResult(JsonElement root, string? subtype)
    {
        var terminal = new CursorCliTerminalResult
        {
            Subtype = subtype ?? "unknown",
            // Only a literal JSON true counts as an error.
            IsError = root.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True,
            ResultText = GetString(root, "result"),
            SessionId = GetString(root, "session_id") ?? SessionId,
        };
        TerminalResult = terminal;
        TerminalResultMalformed = false;
        return new CursorCliStreamEvent
        {
            Kind = CursorCliEventKind.Result,
            Type = "result",
            Subtype = terminal.Subtype,
            TerminalResult = terminal,
        };
    }

    private CursorCliStreamEvent ParseToolCall(JsonElement root, string? subtype)
    {
        // The tool is the single property of tool_call, named "<name>ToolCall".
        string? toolName = null;
        JsonElement call = default;
        if (root.TryGetProperty("tool_call", out var toolCall) && toolCall.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in toolCall.EnumerateObject())
            {
                toolName = property.Name.EndsWith("ToolCall", StringComparison.Ordinal) ? property.Name[..^"ToolCall".Length] : property.Name;
                call = property.Value;
                break;
            }
        }

        toolName ??= "tool";
        if (subtype != "completed")
        {
            return new CursorCliStreamEvent
            {
                Kind = CursorCliEventKind.Tool,
                Type = "tool_call",
                Subtype = subtype,
                ProgressText = $"Using tool {toolName}",
                MessageKind = AgentMessageKind.Tool,
            };
        }

        var rejected = call.ValueKind == JsonValueKind.Object
                       && call.TryGetProperty("result", out var result)
                       && result.ValueKind == JsonValueKind.Object
                       && result.TryGetProperty("rejected", out _);
        if (rejected)
        {
            _denials.Add(new CursorCliPermissionDenial(toolName, GetString(root, "call_id")));
        }

        return new CursorCliStreamEvent
        {
            Kind = CursorCliEventKind.Tool,
            Type = "tool_call",
            Subtype = subtype,
            MessageText = rejected ? $"Tool {toolName} rejected" : $"Tool {toolName} completed",
            MessageKind = AgentMessageKind.Tool,
        };
    }

    private static string? ExtractAssistantText(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object ||
            !message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return null;

        var parts = content.EnumerateArray()
            .Where(block => block.ValueKind == JsonValueKind.Object && GetString(block, "type") == "text")
            .Select(block => GetString(block, "text"))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToArray();
        return parts.Length == 0 ? null : string.Join(Environment.NewLine, parts);
    }

    private static CursorCliStreamEvent Malformed(string diagnostic) =>
        new() { Kind = CursorCliEventKind.Malformed, Diagnostic = diagnostic };

    private static string? GetString(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
