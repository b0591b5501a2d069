/*
 * Turns text chunks of JSON Lines output into one typed event per line, while recording session,
 * turn, abort and terminal-result state. Append buffers chunks and yields events for each complete
 * line, and Flush also parses a trailing line that has no newline. Each line must be a JSON object
 * with a string type and is then dispatched by that type; unexpected content becomes a Malformed
 * or Unknown event plus a diagnostic code rather than an exception. Once a line exceeds the byte
 * limit the parser latches and ignores all later input. Both methods are iterators, so nothing is
 * buffered or parsed until their result is enumerated.
 */
using System.Text.Json;
using AgentOrchestrator.ExecutionPlane.Agents.Common;

namespace AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;

/// <summary>
/// Parses GitHub Copilot CLI JSON Lines.<br/>
/// Emits typed parse diagnostics; never throws for malformed JSON.
/// </summary>
public sealed class CopilotCliOutputParser : ICliStreamParser<CopilotCliStreamEvent>
{
    private readonly int _maxJsonLineBytes;
    private readonly JsonLineBuffer _lineBuffer;
    /// <summary>
    /// Short diagnostic codes in the order they were raised; the same code can appear many times.
    /// </summary>
    private readonly List<string> _diagnostics = new();

    /// <summary>
    /// Last non-blank assistant message; copied into the terminal result as its text.
    /// </summary>
    private string? _lastAssistantMessage;
    private string? _sessionId;
    private bool _turnCompleted;
    private bool _aborted;
    private CopilotCliTerminalResult? _terminalResult;
    private bool _terminalResultMalformed;
    private bool _lineLimitExceeded;

    public CopilotCliOutputParser(int maxJsonLineBytes = 4 * 1024 * 1024)
    {
        // A zero or negative limit falls back to 4 MiB (4,194,304 bytes).
        _maxJsonLineBytes = maxJsonLineBytes > 0 ? maxJsonLineBytes : 4 * 1024 * 1024;
        _lineBuffer = new JsonLineBuffer(_maxJsonLineBytes);
    }

    public int MaxJsonLineBytes => _maxJsonLineBytes;

    int ICliStreamParser<CopilotCliStreamEvent>.MaxLineBytes => _maxJsonLineBytes;

    public CopilotCliTerminalResult? TerminalResult => _terminalResult;

    public bool TerminalResultMalformed => _terminalResultMalformed;

    public bool HasTerminalResult => _terminalResult is not null;

    public string? SessionId => _sessionId;

    public bool Aborted => _aborted;

    public bool TurnCompleted => _turnCompleted;

    public bool LineLimitExceeded => _lineLimitExceeded;

    public IReadOnlyList<string> Diagnostics => _diagnostics;

    public IEnumerable<CopilotCliStreamEvent> Append(string? text)
    {
        // After the limit latch is set, every later chunk is dropped without buffering.
        if (_lineLimitExceeded)
        {
            yield break;
        }

        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        // Because this is an iterator, the chunk is added only once the caller starts enumerating;
        // if the result is never enumerated, the chunk is lost.
        _lineBuffer.Append(text);
        foreach (var ev in DrainCompleteLines(flushRemainder: false))
        {
            yield return ev;
            // Stops as soon as a line trips the limit, so later lines from the same chunk are not
            // parsed.
            if (_lineLimitExceeded)
            {
                yield break;
            }
        }

        // Covers a partial line that has no newline yet but has already grown past the limit.
        if (!_lineLimitExceeded && _lineBuffer.ExceedsLimit)
        {
            yield return MarkLineLimitExceeded();
        }
    }

    public IEnumerable<CopilotCliStreamEvent> Flush()
    {
        if (_lineLimitExceeded)
        {
            yield break;
        }

        // Like Append, but also drains the unterminated remainder, so it belongs at the end of the
        // stream.
        foreach (var ev in DrainCompleteLines(flushRemainder: true))
        {
            yield return ev;
            if (_lineLimitExceeded)
            {
                yield break;
            }
        }

        if (!_lineLimitExceeded && _lineBuffer.ExceedsLimit)
        {
            yield return MarkLineLimitExceeded();
        }
    }

    private CopilotCliStreamEvent MarkLineLimitExceeded()
    {
        _lineLimitExceeded = true;
        _diagnostics.Add("jsonl_line_limit_exceeded");
        // Clearing drops the oversized data; with the latch set, the parser yields nothing more.
        _lineBuffer.Clear();
        return new CopilotCliStreamEvent
        {
            Kind = CopilotCliEventKind.Malformed,
            Diagnostic = $"Output line exceeded MaxJsonLineBytes ({_maxJsonLineBytes}).",
        };
    }

    private IEnumerable<CopilotCliStreamEvent> DrainCompleteLines(bool flushRemainder)
    {
        // exceeded flags a complete line that was over the limit; draining stops after one
        // Malformed event.
        while (_lineBuffer.TryTakeLine(out var text, out var exceeded))
        {
            if (exceeded)
            {
                yield return MarkLineLimitExceeded();
                yield break;
            }

            // Blank lines are skipped without a diagnostic.
            if (text.Length == 0)
            {
                continue;
            }

            yield return ParseLine(text);
        }

        if (flushRemainder && !_lineBuffer.IsEmpty)
        {
            // An oversized remainder is reported instead of parsed.
            if (_lineBuffer.ExceedsLimit)
            {
                yield return MarkLineLimitExceeded();
                yield break;
            }

            var remainder = _lineBuffer.TakeRemainder();
            if (remainder.Length > 0)
            {
                yield return ParseLine(remainder);
            }
        }
    }

    private CopilotCliStreamEvent ParseLine(string line)
    {
        // Only leading whitespace is removed; the line must then start with a brace or bracket,
        // and arrays pass this check only to be rejected as non-objects below.
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] is not ('{' or '['))
        {
            _diagnostics.Add("non_json_line");
            return new CopilotCliStreamEvent
            {
                Kind = CopilotCliEventKind.Malformed,
                Diagnostic = "Non-JSON output line.",
            };
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(trimmed, JsonOptions);
        }
        catch (JsonException)
        {
            _diagnostics.Add("malformed_json_line");
            // Ordinal substring check with no spaces around the colon, so a broken line counts as
            // a malformed terminal result only when it contains exactly that spelling.
            if (trimmed.Contains("\"type\":\"result\"", StringComparison.Ordinal))
            {
                _terminalResultMalformed = true;
            }

            return new CopilotCliStreamEvent
            {
                Kind = CopilotCliEventKind.Malformed,
                Diagnostic = "Malformed JSON output line.",
            };
        }

        // The document is disposed on return, so anything kept beyond this point, such as usage,
        // must be cloned.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                _diagnostics.Add("non_object_json_line");
                return new CopilotCliStreamEvent
                {
                    Kind = CopilotCliEventKind.Malformed,
                    Diagnostic = "JSON output line was not an object.",
                };
            }

            var type = ReadString(root, "type");
            // A missing, non-string or empty type all end up here.
            if (string.IsNullOrEmpty(type))
            {
                _diagnostics.Add("event_without_type");
                return new CopilotCliStreamEvent
                {
                    Kind = CopilotCliEventKind.Unknown,
                    Diagnostic = "Event without a type.",
                };
            }

            return ParseEvent(type, root);
        }
    }

    private CopilotCliStreamEvent ParseEvent(string type, JsonElement root)
    {
        // The result line is read from the root, not from a data object.
        if (string.Equals(type, "result", StringComparison.Ordinal))
        {
            return ParseTerminalResult(root);
        }

        // When data is absent or not an object, default(JsonElement) is used; ReadString returns
        // null for it, so handlers see every field as missing instead of throwing.
        var data = root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object
            ? dataEl
            : default;

        switch (type)
        {
            case "assistant.message":
                return ParseAssistantMessage(type, data);
            case "assistant.turn_end":
                _turnCompleted = true;
                return new CopilotCliStreamEvent { Kind = CopilotCliEventKind.TurnEnd, Type = type };
            case "abort":
                _aborted = true;
                _diagnostics.Add("abort_event");
                return new CopilotCliStreamEvent { Kind = CopilotCliEventKind.Abort, Type = type };
            case "tool.execution_start":
            case "tool.execution_complete":
                return ParseTool(type, data);
            // Streaming fragments and bookkeeping events are returned as Ignored rather than
            // Unknown.
            case "assistant.turn_start":
            case "assistant.message_delta":
            case "assistant.message_start":
            case "assistant.tool_call_delta":
            case "assistant.reasoning":
            case "model.call_start":
            case "user.message":
                return new CopilotCliStreamEvent { Kind = CopilotCliEventKind.Ignored, Type = type };
            default:
                // Any other session.* type becomes a System event.
                if (type.StartsWith("session.", StringComparison.Ordinal))
                {
                    return ParseSession(type, data);
                }

                return new CopilotCliStreamEvent { Kind = CopilotCliEventKind.Unknown, Type = type };
        }
    }
    private CopilotCliStreamEvent ParseAssistantMessage(string type, JsonElement data)
    {
        var content = ReadString(data, "content");
        // A blank message is still emitted but does not replace the last kept message.
        if (!string.IsNullOrWhiteSpace(content))
        {
            _lastAssistantMessage = content;
        }

        return new CopilotCliStreamEvent
        {
            Kind = CopilotCliEventKind.Assistant,
            Type = type,
            MessageText = content,
            MessageKind = AgentMessageKind.Assistant,
        };
    }

    private static CopilotCliStreamEvent ParseTool(string type, JsonElement data)
    {
        var toolName = ReadString(data, "toolName");
        // Example: type tool.execution_start with toolName "bash" gives "tool.execution_start:
        // bash"; without a tool name only the type is shown.
        var display = string.IsNullOrWhiteSpace(toolName) ? type : $"{type}: {toolName}";
        return new CopilotCliStreamEvent
        {
            Kind = CopilotCliEventKind.Tool,
            Type = type,
            ProgressText = display,
        };
    }

    private static CopilotCliStreamEvent ParseSession(string type, JsonElement data)
    {
        if (string.Equals(type, "session.mcp_server_status_changed", StringComparison.Ordinal))
        {
            var server = ReadString(data, "serverName");
            var status = ReadString(data, "status");
            // Both fields must be non-blank to produce a progress line; otherwise a plain System
            // event is returned.
            if (!string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(status))
            {
                return new CopilotCliStreamEvent
                {
                    Kind = CopilotCliEventKind.System,
                    Type = type,
                    ProgressText = $"mcp {server}: {status}",
                };
            }
        }

        return new CopilotCliStreamEvent { Kind = CopilotCliEventKind.System, Type = type };
    }

    private CopilotCliStreamEvent ParseTerminalResult(JsonElement root)
    {
        var sid = ReadString(root, "sessionId");
        // A blank or missing sessionId keeps any earlier session id.
        if (!string.IsNullOrWhiteSpace(sid))
        {
            _sessionId = sid;
        }

        // Only a number that fits in Int32 is kept; 1.5, or a value beyond Int32 range, gives
        // null.
        int? exitCode = root.TryGetProperty("exitCode", out var exitEl) && exitEl.ValueKind == JsonValueKind.Number && exitEl.TryGetInt32(out var code)
            ? code
            : null;

        // Clone detaches usage from the JsonDocument that ParseLine disposes.
        JsonElement? usage = root.TryGetProperty("usage", out var usageEl) && usageEl.ValueKind == JsonValueKind.Object
            ? usageEl.Clone()
            : null;

        // The turn and abort flags are captured as they stand when the result line arrives; later
        // events do not update this object, and a later result line replaces it.
        _terminalResult = new CopilotCliTerminalResult
        {
            ExitCode = exitCode,
            SessionId = _sessionId,
            Usage = usage,
            ResultText = _lastAssistantMessage,
            TurnCompleted = _turnCompleted,
            Aborted = _aborted,
        };

        return new CopilotCliStreamEvent
        {
            Kind = CopilotCliEventKind.Result,
            Type = "result",
            TerminalResult = _terminalResult,
        };
    }

    private static string? ReadString(JsonElement element, string propertyName)
    {
        // Guards against default elements and non-object data.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    /// <summary>
    /// Strict parsing: trailing commas and comments make a line malformed.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
    };
}
