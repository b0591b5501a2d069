/*
 * Converts Claude Code's line-delimited JSON stdout into provider-specific stream events while
 * keeping terminal-result and error state for the caller. Callers feed stdout chunks to Append as
 * they arrive and call Flush once at end of stream. Both methods are iterators, so text is
 * buffered and parsed only while the returned sequence is enumerated. JsonLineBuffer splits the
 * text into lines, ParseLine routes each JSON object by its "type" field, and result lines update
 * the stored terminal snapshot. When a line exceeds the byte limit, the parser emits one Malformed
 * event and ignores all further input.
 */
using System.Text.Json;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;

/// <summary>
/// Line-buffered parser for Claude Code <c>--output-format stream-json --verbose</c> stdout.
/// </summary>
public sealed class ClaudeCodeOutputParser : ICliStreamParser<ClaudeCodeStreamEvent>
{
    /// <summary>
    /// Per-line UTF-8 byte cap that is checked both on complete lines and on a partial line still
    /// waiting for its newline.
    /// </summary>
    private readonly int _maxJsonLineBytes;
    private readonly JsonLineBuffer _lineBuffer;
    /// <summary>
    /// Short diagnostic codes collected in order of occurrence; the same code is added again each
    /// time its case recurs.
    /// </summary>
    private readonly List<string> _diagnostics = [];
    /// <summary>
    /// Holds the last result line that parsed successfully; a later malformed result line does not
    /// clear it.
    /// </summary>
    private ClaudeCodeTerminalResult? _terminalResult;
    private bool _terminalResultMalformed;
    /// <summary>
    /// Once set, this latch makes Append and Flush yield nothing for the rest of the parser's life.
    /// </summary>
    private bool _lineLimitExceeded;

    /// <summary>
    /// Strict parsing: a trailing comma or a comment inside a line makes it malformed instead of
    /// being tolerated.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
    };

    /// <summary>
    /// The default cap is 4194304 bytes (4 MiB); any value below 1 throws.
    /// </summary>
    public ClaudeCodeOutputParser(int maxJsonLineBytes = 4194304)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxJsonLineBytes, 1);
        _maxJsonLineBytes = maxJsonLineBytes;
        _lineBuffer = new JsonLineBuffer(_maxJsonLineBytes);
    }

    public int MaxJsonLineBytes => _maxJsonLineBytes;

    int ICliStreamParser<ClaudeCodeStreamEvent>.MaxLineBytes => MaxJsonLineBytes;

    /// <summary>Validated terminal <c>result</c> snapshot after a successful parse.</summary>
    public ClaudeCodeTerminalResult? TerminalResult => _terminalResult;

    /// <summary>
    /// Can be true together with HasTerminalResult when a valid result line is followed by a
    /// malformed one.
    /// </summary>
    public bool TerminalResultMalformed => _terminalResultMalformed;

    public bool HasTerminalResult => _terminalResult is not null;

    public bool LineLimitExceeded => _lineLimitExceeded;

    public IReadOnlyList<string> Diagnostics => _diagnostics;

    /// <summary>
    /// Bytes of the current partial line still held after the last newline; this is zero after the
    /// limit is exceeded because the buffer is cleared.
    /// </summary>
    public int IncompleteLineUtf8Bytes => _lineBuffer.BufferedByteLength;

    /// <summary>
    /// Deferred: the text is not buffered until the caller starts enumerating, so discarding the
    /// returned sequence unenumerated drops the chunk.
    /// </summary>
    public IEnumerable<ClaudeCodeStreamEvent> Append(string text)
    {
        if (_lineLimitExceeded)
            yield break;

        if (string.IsNullOrEmpty(text))
            yield break;

        _lineBuffer.Append(text);

        // Stops as soon as a line trips the limit, so no events follow the limit event.
        foreach (var evt in DrainCompleteLines(flushRemainder: false))
        {
            yield return evt;
            if (_lineLimitExceeded)
                yield break;
        }

        // A partial line that is already over the limit is reported now instead of waiting for a
        // newline that might never come.
        if (!_lineLimitExceeded && _lineBuffer.ExceedsLimit)
            yield return MarkLineLimitExceeded();
    }

    /// <summary>
    /// Processes a final unterminated line (if any) after EOF, then evaluates the overall limit.
    /// </summary>
    public IEnumerable<ClaudeCodeStreamEvent> Flush()
    {
        if (_lineLimitExceeded)
            yield break;

        // With flushRemainder set, the trailing line without a newline is also parsed.
        foreach (var evt in DrainCompleteLines(flushRemainder: true))
        {
            yield return evt;
            if (_lineLimitExceeded)
                yield break;
        }

        if (!_lineLimitExceeded && _lineBuffer.ExceedsLimit)
            yield return MarkLineLimitExceeded();
    }

    /// <summary>
    /// Runs at most once per parser because every caller checks the latch first; clearing the
    /// buffer drops the oversized data.
    /// </summary>
    private ClaudeCodeStreamEvent MarkLineLimitExceeded()
    {
        _lineLimitExceeded = true;
        _diagnostics.Add("jsonl_line_limit_exceeded");
        _lineBuffer.Clear();
        return new ClaudeCodeStreamEvent
        {
            Kind = ClaudeCodeEventKind.Malformed,
            Diagnostic = $"JSONL line exceeded MaxJsonLineBytes ({_maxJsonLineBytes}).",
        };
    }

    private IEnumerable<ClaudeCodeStreamEvent> DrainCompleteLines(bool flushRemainder)
    {
        while (_lineBuffer.TryTakeLine(out var line, out var exceedsLimit))
        {
            // An over-limit complete line ends draining for good, and lines buffered after it are
            // not parsed.
            if (exceedsLimit)
            {
                yield return MarkLineLimitExceeded();
                yield break;
            }

            // Zero-length lines produce no event, but lines of only whitespace reach ParseLine and
            // yield an Ignored "empty_line" event.
            if (line.Length == 0)
                continue; // blank line ignored

            yield return ParseLine(line);
        }

        if (flushRemainder && !_lineBuffer.IsEmpty)
        {
            // Checked again here because the partial line may have grown past the cap since the
            // last Append.
            if (_lineBuffer.ExceedsLimit)
            {
                yield return MarkLineLimitExceeded();
                yield break;
            }

            var remainder = _lineBuffer.TakeRemainder();
            if (remainder.Length > 0)
                yield return ParseLine(remainder);
        }
    }

    private ClaudeCodeStreamEvent ParseLine(string line)
    {
        // Only leading whitespace is removed; trailing whitespace is accepted by the JSON parser.
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0)
            return new ClaudeCodeStreamEvent { Kind = ClaudeCodeEventKind.Ignored, Diagnostic = "empty_line" };

        // Output such as a plain-text warning or a JSON array is treated as noise without a parse
        // attempt.
        if (trimmed[0] != '{')
        {
            _diagnostics.Add("stdout_noise_non_object");
            return new ClaudeCodeStreamEvent
            {
                Kind = ClaudeCodeEventKind.Malformed,
                Diagnostic = "Non-JSON-object stdout line ignored.",
            };
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(trimmed, JsonOptions);
        }
        catch (JsonException ex)
        {
            // A line that fails to parse counts as a malformed terminal result when it contains
            // the result type written with or without one space after the colon, for example a
            // truncated {"type":"result","subtype":... ; other spacings count as intermediate
            // lines.
            if (trimmed.Contains("\"type\":\"result\"", StringComparison.Ordinal) ||
                trimmed.Contains("\"type\": \"result\"", StringComparison.Ordinal))
            {
                _terminalResultMalformed = true;
                _diagnostics.Add("malformed_terminal_result");
                return new ClaudeCodeStreamEvent
                {
                    Kind = ClaudeCodeEventKind.Malformed,
                    Diagnostic = "Malformed terminal result JSON.",
                };
            }

            // Unlike the terminal case, this diagnostic includes the parser's exception message.
            _diagnostics.Add("malformed_intermediate_json");
            return new ClaudeCodeStreamEvent
            {
                Kind = ClaudeCodeEventKind.Malformed,
                Diagnostic = $"Malformed intermediate JSON: {ex.Message}",
            };
        }

        // The document is disposed after mapping, so any JsonElement kept beyond this point must
        // be cloned, as ExtractTerminalResult does.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                _diagnostics.Add("stdout_noise_non_object");
                return new ClaudeCodeStreamEvent
                {
                    Kind = ClaudeCodeEventKind.Malformed,
                    Diagnostic = "Non-object JSON stdout line ignored.",
                };
            }

            // A missing type or a non-string type both give null, which maps to a malformed
            // non-terminal event.
            var type = GetString(root, "type");
            if (string.Equals(type, "result", StringComparison.Ordinal))
                return ParseResult(root, trimmed);

            // Types not listed here become Unknown events that keep their type and subtype, and
            // they add no diagnostic code.
            return type switch
            {
                "assistant" => ParseAssistant(root),
                "user" => ParseUser(root),
                "system" => ParseSystem(root),
                "rate_limit_event" => new ClaudeCodeStreamEvent
                {
                    Kind = ClaudeCodeEventKind.Ignored,
                    Type = type,
                },
                "stream_event" => new ClaudeCodeStreamEvent
                {
                    Kind = ClaudeCodeEventKind.Ignored,
                    Type = type,
                    Diagnostic = "stream_event ignored (partial messages not enabled)",
                },
                null => MalformedNonTerminal("Missing type field."),
                _ => new ClaudeCodeStreamEvent
                {
                    Kind = ClaudeCodeEventKind.Unknown,
                    Type = type,
                    Subtype = GetString(root, "subtype"),
                },
            };
        }
    }

    /// <summary>
    /// On success the terminal snapshot is replaced and the malformed flag is cleared, so a later
    /// valid result wins over an earlier bad one. On failure the flag is set, but any earlier
    /// snapshot stays in place.
    /// </summary>
    private ClaudeCodeStreamEvent ParseResult(JsonElement root, string rawLine)
    {
        try
        {
            var terminal = ExtractTerminalResult(root);
            _terminalResult = terminal;
            _terminalResultMalformed = false;

            return new ClaudeCodeStreamEvent
            {
                Kind = ClaudeCodeEventKind.Result,
                Type = "result",
                Subtype = terminal.Subtype,
                TerminalResult = terminal,
            };
        }
        catch (Exception ex)
        {
            _terminalResultMalformed = true;
            _diagnostics.Add("malformed_terminal_result");
            return new ClaudeCodeStreamEvent
            {
                Kind = ClaudeCodeEventKind.Malformed,
                Type = "result",
                Diagnostic = $"Malformed terminal result: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Missing optional fields fall back to defaults: subtype "unknown", IsError false, null
    /// strings, and empty lists.
    /// </summary>
    private static ClaudeCodeTerminalResult ExtractTerminalResult(JsonElement root)
    {
        var subtype = GetString(root, "subtype") ?? "unknown";
        // Only the JSON literal true counts; for example, "is_error":"true" as a string yields
        // false.
        var isError = root.TryGetProperty("is_error", out var isErrorEl) &&
                      isErrorEl.ValueKind == JsonValueKind.True;

        // Non-object entries are skipped, and tool_name or tool_use_id may be null when absent or
        // not strings.
        var denials = new List<ClaudeCodePermissionDenial>();
        if (root.TryGetProperty("permission_denials", out var denialsEl) &&
            denialsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var denial in denialsEl.EnumerateArray())
            {
                if (denial.ValueKind != JsonValueKind.Object)
                    continue;

                denials.Add(new ClaudeCodePermissionDenial(
                    GetString(denial, "tool_name"),
                    GetString(denial, "tool_use_id")));
            }
        }

        // Only non-blank string entries are kept; numbers, objects and blank strings in the array
        // are dropped.
        var errors = new List<string>();
        if (root.TryGetProperty("errors", out var errorsEl) && errorsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var error in errorsEl.EnumerateArray())
            {
                if (error.ValueKind != JsonValueKind.String)
                    continue;
                var message = error.GetString();
                if (!string.IsNullOrWhiteSpace(message))
                    errors.Add(message);
            }
        }

        // The cost stays null when the field is absent or not a number.
        double? cost = null;
        if (root.TryGetProperty("total_cost_usd", out var costEl) &&
            costEl.ValueKind == JsonValueKind.Number &&
            costEl.TryGetDouble(out var totalCost))
        {
            cost = totalCost;
        }

        // Cloned so the usage data stays valid after ParseLine disposes the JsonDocument.
        JsonElement? usage = root.TryGetProperty("usage", out var usageEl) ? usageEl.Clone() : null;
        JsonElement? modelUsage = root.TryGetProperty("modelUsage", out var modelUsageEl) ? modelUsageEl.Clone() : null;

        return new ClaudeCodeTerminalResult
        {
            Subtype = subtype,
            IsError = isError,
            TerminalReason = GetString(root, "terminal_reason"),
            ResultText = GetString(root, "result"),
            SessionId = GetString(root, "session_id"),
            TotalCostUsd = cost,
            Usage = usage,
            ModelUsage = modelUsage,
            PermissionDenials = denials,
            Errors = errors,
        };
    }

    /// <summary>
    /// Text content wins; if there is none, the first named tool_use block becomes a Tool progress
    /// hint, and otherwise the line is Ignored.
    /// </summary>
    private static ClaudeCodeStreamEvent ParseAssistant(JsonElement root)
    {
        var text = ExtractAssistantText(root);
        if (string.IsNullOrWhiteSpace(text))
        {
            var hint = ExtractToolUseHint(root);
            if (!string.IsNullOrWhiteSpace(hint))
            {
                return new ClaudeCodeStreamEvent
                {
                    Kind = ClaudeCodeEventKind.Assistant,
                    Type = "assistant",
                    ProgressText = hint,
                    MessageKind = AgentMessageKind.Tool,
                };
            }

            return new ClaudeCodeStreamEvent
            {
                Kind = ClaudeCodeEventKind.Ignored,
                Type = "assistant",
            };
        }

        return new ClaudeCodeStreamEvent
        {
            Kind = ClaudeCodeEventKind.Assistant,
            Type = "assistant",
            MessageText = text,
            MessageKind = AgentMessageKind.Assistant,
        };
    }

    /// <summary>
    /// MessageKind is Tool even when the event is Ignored, so consumers should check Kind first.
    /// </summary>
    private static ClaudeCodeStreamEvent ParseUser(JsonElement root)
    {
        var hint = ExtractToolResultHint(root);
        return new ClaudeCodeStreamEvent
        {
            Kind = string.IsNullOrWhiteSpace(hint) ? ClaudeCodeEventKind.Ignored : ClaudeCodeEventKind.Assistant,
            Type = "user",
            ProgressText = hint,
            MessageKind = AgentMessageKind.Tool,
            MessageText = hint,
        };
    }

    /// <summary>
    /// Known subtypes map to fixed progress text, for example "init" gives "Claude Code session
    /// initialized"; other non-blank subtypes give "Claude Code system/" plus the subtype, and a
    /// missing subtype gives null progress.
    /// </summary>
    private static ClaudeCodeStreamEvent ParseSystem(JsonElement root)
    {
        var subtype = GetString(root, "subtype");

        string? progress = subtype switch
        {
            "init" => "Claude Code session initialized",
            "status" => "Claude Code status update",
            "thinking_tokens" => "Claude Code thinking",
            _ when !string.IsNullOrWhiteSpace(subtype) => $"Claude Code system/{subtype}",
            _ => null,
        };

        return new ClaudeCodeStreamEvent
        {
            Kind = ClaudeCodeEventKind.System,
            Type = "system",
            Subtype = subtype,
            ProgressText = progress,
        };
    }

    private ClaudeCodeStreamEvent MalformedNonTerminal(string diagnostic)
    {
        _diagnostics.Add("malformed_intermediate_json");
        return new ClaudeCodeStreamEvent
        {
            Kind = ClaudeCodeEventKind.Malformed,
            Diagnostic = diagnostic,
        };
    }

    /// <summary>
    /// Non-blank text blocks are joined with Environment.NewLine; blocks "a" and "b" give "a" +
    /// newline + "b", and non-text blocks such as tool_use are skipped.
    /// </summary>
    private static string? ExtractAssistantText(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
            return null;

        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return null;

        var parts = new List<string>();
        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object)
                continue;

            var blockType = GetString(block, "type");
            if (!string.Equals(blockType, "text", StringComparison.Ordinal))
                continue;

            var text = GetString(block, "text");
            if (!string.IsNullOrWhiteSpace(text))
                parts.Add(text);
        }

        return parts.Count == 0 ? null : string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Returns the hint for the first tool_use block with a non-blank name only; later tool uses in
    /// the same message are not mentioned.
    /// </summary>
    private static string? ExtractToolUseHint(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
            return null;

        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object)
                continue;

            if (!string.Equals(GetString(block, "type"), "tool_use", StringComparison.Ordinal))
                continue;

            var toolName = GetString(block, "name");
            if (!string.IsNullOrWhiteSpace(toolName))
                return $"Using tool {toolName}";
        }

        return null;
    }

    /// <summary>
    /// The content of the tool result is never read; any tool_result block gives the same fixed
    /// text.
    /// </summary>
    private static string? ExtractToolResultHint(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
            return null;

        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object)
                continue;

            if (string.Equals(GetString(block, "type"), "tool_result", StringComparison.Ordinal))
                return "Tool result received";
        }

        return null;
    }

    /// <summary>
    /// Returns null both when the property is absent and when it holds a non-string value such as a
    /// number or null.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}

/// <summary>Provider-specific Claude Code stream event (never the normalized agent event bus).</summary>
public sealed class ClaudeCodeStreamEvent : ICliStreamEvent
{
    /// <summary>
    /// The event category that consumers branch on; it decides which of the other properties are
    /// meaningful.
    /// </summary>
    public required ClaudeCodeEventKind Kind { get; init; }
    public string? Type { get; init; }
    public string? Subtype { get; init; }
    public string? MessageText { get; init; }
    public AgentMessageKind? MessageKind { get; init; }
    public string? ProgressText { get; init; }
    public ClaudeCodeTerminalResult? TerminalResult { get; init; }

    /// <summary>Indicates a complete <c>result</c> event with a successful snapshot parse.</summary>
    public bool IsTerminalResult => Kind == ClaudeCodeEventKind.Result && TerminalResult is not null;

    /// <summary>Redaction-safe diagnostic code (no raw provider stdout).</summary>
    public string? Diagnostic { get; init; }
}

/// <summary>Validated terminal result snapshot for diagnostics and execution mapping.</summary>
public sealed class ClaudeCodeTerminalResult
{
    public required string Subtype { get; init; }
    public required bool IsError { get; init; }
    public string? TerminalReason { get; init; }
    public string? ResultText { get; init; }
    public string? SessionId { get; init; }
    public double? TotalCostUsd { get; init; }
    public JsonElement? Usage { get; init; }
    public JsonElement? ModelUsage { get; init; }
    /// <summary>
    /// Defaults to an empty list, so HasPermissionDenials is false when no denials were set.
    /// </summary>
    public IReadOnlyList<ClaudeCodePermissionDenial> PermissionDenials { get; init; } = Array.Empty<ClaudeCodePermissionDenial>();
    public bool HasPermissionDenials => PermissionDenials.Count > 0;
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}

public sealed record ClaudeCodePermissionDenial(
    string? ToolName,
    string? ToolUseId);

/// <summary>Runtime-only diagnostics; never persisted or emitted on the normalized event bus.</summary>
public sealed class ClaudeCodeExecutionDiagnostics
{
    public string? SessionId { get; init; }
    public double? TotalCostUsd { get; init; }
    public string? TerminalReason { get; init; }
    public string? Subtype { get; init; }
    public bool? IsError { get; init; }
    public int PermissionDenialCount { get; init; }
    public IReadOnlyList<string> ParserDiagnostics { get; init; } = Array.Empty<string>();
    public int? ProcessExitCode { get; init; }
    public ProcessCompletionKind? ProcessCompletion { get; init; }
}

public sealed class ClaudeCodeStreamException : Exception
{
    public ClaudeCodeStreamException(string message)
        : base(message)
    {
    }

    public ClaudeCodeStreamException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
