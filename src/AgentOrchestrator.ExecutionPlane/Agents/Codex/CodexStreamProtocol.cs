/*
 * Turns Codex JSONL stdout into typed stream events. Callers feed raw text chunks to Append and
 * finish with Flush; a JsonLineBuffer splits the text into lines, and each line becomes one
 * CodexStreamEvent. The parser keeps state across lines (thread id, last agent message, error and
 * command-failure lists) and folds it into a CodexTerminalResult when a turn.completed,
 * turn.failed or error line arrives. A line over the byte limit produces one Malformed event, and
 * after that the parser ignores all further input. The event, result, diagnostics and exception
 * types after the parser carry what it produces.
 */
using System.Text.Json;
using AgentOrchestrator.Application.Abstractions;

namespace AgentOrchestrator.ExecutionPlane.Agents.Codex;

using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Agents.Common;

public sealed class CodexOutputParser : ICliStreamParser<CodexStreamEvent>
{
    /// <summary>
    /// Strict JSON: a trailing comma or a comment makes the line fail to parse and be reported as
    /// malformed.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
    };

    private readonly int _maxOutputLineBytes;
    private readonly JsonLineBuffer _lineBuffer;
    private string? _lastAgentMessage;
    private string? _threadId;
    private CodexTerminalResult? _terminalResult;
    /// <summary>
    /// Set only when an unparsable line looked like a terminal event; any later well-formed
    /// terminal event clears it again.
    /// </summary>
    private bool _terminalResultMalformed;
    /// <summary>
    /// Sticky: once set, Append and Flush return no further events.
    /// </summary>
    private bool _lineLimitExceeded;
    private readonly List<string> _diagnostics = new();
    /// <summary>
    /// This list and _commandFailures grow over the whole stream; each terminal result takes an
    /// array snapshot of them as they stand at that moment.
    /// </summary>
    private readonly List<string> _errors = new();
    private readonly List<string> _commandFailures = new();

    /// <summary>
    /// The default limit is 4 * 1024 * 1024 = 4,194,304 bytes per line; a limit of zero or less
    /// throws.
    /// </summary>
    public CodexOutputParser(int maxOutputLineBytes = 4 * 1024 * 1024)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxOutputLineBytes, 1);
        _maxOutputLineBytes = maxOutputLineBytes;
        _lineBuffer = new JsonLineBuffer(_maxOutputLineBytes);
    }

    public int MaxOutputLineBytes => _maxOutputLineBytes;

    public CodexTerminalResult? TerminalResult => _terminalResult;

    public bool TerminalResultMalformed => _terminalResultMalformed;

    public bool HasTerminalResult => _terminalResult is not null;

    public bool LineLimitExceeded => _lineLimitExceeded;

    public IReadOnlyList<string> Diagnostics => _diagnostics;

    public int IncompleteLineUtf8Bytes => _lineBuffer.BufferedByteLength;

    /// <summary>
    /// An iterator method: no check runs and the text is not even buffered until the caller
    /// enumerates the result, so a chunk whose sequence is never enumerated is lost.
    /// </summary>
    public IEnumerable<CodexStreamEvent> Append(string text)
    {
        if (_lineLimitExceeded)
        {
            yield break;
        }

        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        _lineBuffer.Append(text);

        foreach (var evt in DrainCompleteLines(flushRemainder: false))
        {
            yield return evt;
            // Stops as soon as a line-limit event has been yielded, so nothing after the oversized
            // line is parsed.
            if (_lineLimitExceeded)
            {
                yield break;
            }
        }

        // Covers the unterminated tail left in the buffer after draining: if the buffer reports it
        // over the limit, the limit event is raised now instead of waiting for Flush.
        if (!_lineLimitExceeded && _lineBuffer.ExceedsLimit)
        {
            yield return MarkLineLimitExceeded();
        }
    }

    /// <summary>
    /// Also parses a final line that has no trailing newline; like Append, it does nothing until
    /// enumerated.
    /// </summary>
    public IEnumerable<CodexStreamEvent> Flush()
    {
        if (_lineLimitExceeded)
        {
            yield break;
        }

        foreach (var evt in DrainCompleteLines(flushRemainder: true))
        {
            yield return evt;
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

    /// <summary>
    /// Example: with the default limit the diagnostic reads 'Output line exceeded
    /// MaxOutputLineBytes (4194304).'. Clearing the buffer discards the oversized data and anything
    /// buffered after it.
    /// </summary>
    private CodexStreamEvent MarkLineLimitExceeded()
    {
        _lineLimitExceeded = true;
        _diagnostics.Add("jsonl_line_limit_exceeded");
        _lineBuffer.Clear();
        return new CodexStreamEvent
        {
            Kind = CodexEventKind.Malformed,
            Diagnostic = $"Output line exceeded MaxOutputLineBytes ({_maxOutputLineBytes}).",
        };
    }

    private IEnumerable<CodexStreamEvent> DrainCompleteLines(bool flushRemainder)
    {
        // Each call takes one complete line, and flags a line that ran over the limit instead of
        // handing it on for parsing.
        while (_lineBuffer.TryTakeLine(out var completeLine, out var lineLimitExceeded))
        {
            if (lineLimitExceeded)
            {
                yield return MarkLineLimitExceeded();
                yield break;
            }

            // Zero-length lines produce no event at all; lines made only of whitespace still reach
            // ParseLine.
            if (completeLine.Length == 0)
            {
                continue;
            }

            yield return ParseLine(completeLine);
        }

        // Without flushRemainder, an unterminated tail stays buffered until the next Append.
        if (!flushRemainder || _lineBuffer.IsEmpty)
        {
            yield break;
        }

        if (_lineBuffer.ExceedsLimit)
        {
            yield return MarkLineLimitExceeded();
            yield break;
        }

        // The tail is parsed as a line of its own even though no newline ended it.
        var remainder = _lineBuffer.TakeRemainder();
        if (remainder.Length > 0)
        {
            yield return ParseLine(remainder);
        }
    }

    private CodexStreamEvent ParseLine(string line)
    {
        // Only leading whitespace is trimmed; a whitespace-only line becomes an Ignored event
        // tagged empty_line, and nothing is added to _diagnostics.
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0)
        {
            return new CodexStreamEvent { Kind = CodexEventKind.Ignored, Diagnostic = "empty_line" };
        }

        // A first-character check turns plain-text noise into a Malformed event without calling
        // the JSON parser.
        if (trimmed[0] != '{')
        {
            _diagnostics.Add("stdout_noise_non_object");
            return new CodexStreamEvent
            {
                Kind = CodexEventKind.Malformed,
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
            // A line that fails to parse is classified by raw substring search: a quoted
            // turn.completed, turn.failed or error token anywhere in the text marks it as a
            // damaged terminal line. For example, a truncated item.completed line whose item type
            // is error also matches, because it contains the quoted word error.
            var looksTerminal =
                trimmed.Contains("\"turn.completed\"", StringComparison.Ordinal)
                || trimmed.Contains("\"turn.failed\"", StringComparison.Ordinal)
                || trimmed.Contains("\"error\"", StringComparison.Ordinal);

            if (looksTerminal)
            {
                _terminalResultMalformed = true;
                _diagnostics.Add("malformed_terminal_result");
                return new CodexStreamEvent
                {
                    Kind = CodexEventKind.Malformed,
                    Diagnostic = "Malformed terminal result JSON.",
                };
            }

            // Other parse failures put the parser's exception message in the event, but only the
            // fixed code goes into _diagnostics.
            _diagnostics.Add("malformed_intermediate_json");
            return new CodexStreamEvent
            {
                Kind = CodexEventKind.Malformed,
                Diagnostic = "Malformed intermediate JSON: " + ex.Message,
            };
        }

        // The document is disposed after dispatch, so any JsonElement kept beyond this block must
        // be cloned, as ParseTurnCompleted does for usage.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                _diagnostics.Add("stdout_noise_non_object");
                return new CodexStreamEvent
                {
                    Kind = CodexEventKind.Malformed,
                    Diagnostic = "Non-object JSON stdout line ignored.",
                };
            }

            // GetString returns null for a missing type and for a non-string type alike, so both
            // reach the null arm and count as malformed; an unrecognised string becomes Unknown.
            var type = GetString(root, "type");
            return type switch
            {
                "thread.started" => ParseThreadStarted(root),
                "turn.started" => new CodexStreamEvent
                {
                    Kind = CodexEventKind.System,
                    Type = type,
                    ProgressText = "Codex turn started",
                },
                "item.started" => ParseItem(root, type, completed: false),
                "item.completed" => ParseItem(root, type, completed: true),
                "turn.completed" => ParseTurnCompleted(root),
                "turn.failed" => ParseTurnFailed(root),
                "error" => ParseError(root),
                null => MalformedNonTerminal("Missing type field."),
                _ => new CodexStreamEvent
                {
                    Kind = CodexEventKind.Unknown,
                    Type = type,
                },
            };
        }
    }

    private CodexStreamEvent ParseThreadStarted(JsonElement root)
    {
        // A later thread.started overwrites the id, and a missing or non-string thread_id resets
        // it to null.
        _threadId = GetString(root, "thread_id");
        return new CodexStreamEvent
        {
            Kind = CodexEventKind.System,
            Type = "thread.started",
            ProgressText = "Codex session initialized",
        };
    }

    private CodexStreamEvent ParseItem(JsonElement root, string type, bool completed)
    {
        // An item line with no object-valued item yields Ignored, not Malformed.
        if (!root.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object)
        {
            return new CodexStreamEvent { Kind = CodexEventKind.Ignored, Type = type };
        }

        var itemType = GetString(item, "type");
        switch (itemType)
        {
            case "agent_message":
            {
                var text = GetString(item, "text");
                // Only completed, non-blank agent messages count; started ones and blank text are
                // Ignored. Each counted message replaces _lastAgentMessage, so a turn's result
                // text is the last such message before its terminal line.
                if (completed && !string.IsNullOrWhiteSpace(text))
                {
                    _lastAgentMessage = text;
                    return new CodexStreamEvent
                    {
                        Kind = CodexEventKind.Assistant,
                        Type = type,
                        MessageText = text,
                        MessageKind = AgentMessageKind.Assistant,
                    };
                }

                return new CodexStreamEvent { Kind = CodexEventKind.Ignored, Type = type };
            }

            case "command_execution":
            {
                var command = GetString(item, "command");
                var status = GetString(item, "status");
                // exit_code is kept only when it is a JSON number that fits in Int32; null, a
                // string or a fractional value leaves it null.
                int? exitCode = item.TryGetProperty("exit_code", out var exitElem) && exitElem.ValueKind == JsonValueKind.Number && exitElem.TryGetInt32(out var parsedExitCode)
                    ? parsedExitCode
                    : null;

                // Example: a completed item with command 'ls' and exit_code 2 gives 'Command
                // exited (2): ls'; without a usable exit code the number shows as '?'.
                var progressText = completed
                    ? $"Command exited ({exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"}): {command}"
                    : $"Running: {command}";

                // A completed command counts as failed when its status is failed in any letter
                // case, or when its exit code is known and non-zero. Status failed with no exit
                // code is recorded as 'Command failed (exit ?): ...'.
                if (completed && (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) || exitCode is { } code && code != 0))
                {
                    _commandFailures.Add($"Command failed (exit {exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"}): {command}");
                }

                return new CodexStreamEvent
                {
                    Kind = CodexEventKind.Tool,
                    Type = type,
                    ProgressText = progressText,
                    MessageKind = AgentMessageKind.Tool,
                    Diagnostic = status,
                };
            }

            // These item types carry no detail into the event; only the item type name appears, as
            // in 'Codex reasoning'.
            case "file_change":
            case "mcp_tool_call":
            case "reasoning":
            case "plan_update":
            case "web_search":
            {
                return new CodexStreamEvent
                {
                    Kind = CodexEventKind.Tool,
                    Type = type,
                    ProgressText = $"Codex {itemType}",
                    MessageKind = AgentMessageKind.Tool,
                };
            }

            // Item-level errors are collected for the eventual terminal result but do not end the
            // turn; ProgressText is null when the message is missing or not a string.
            case "error":
            {
                var message = GetString(item, "message");
                if (!string.IsNullOrWhiteSpace(message))
                {
                    _errors.Add(message);
                }

                return new CodexStreamEvent
                {
                    Kind = CodexEventKind.Tool,
                    Type = type,
                    ProgressText = message,
                    Diagnostic = "item_error",
                };
            }

            case null:
                return new CodexStreamEvent { Kind = CodexEventKind.Ignored, Type = type };

            default:
                return new CodexStreamEvent
                {
                    Kind = CodexEventKind.Unknown,
                    Type = type,
                    Diagnostic = itemType,
                };
        }
    }

    /// <summary>
    /// IsSuccess is true even when errors or command failures were collected earlier; they appear
    /// only in the Errors and CommandFailures snapshots.
    /// </summary>
    private CodexStreamEvent ParseTurnCompleted(JsonElement root)
    {
        // Clone detaches the usage element from the document that ParseLine disposes, so it stays
        // readable after parsing returns.
        var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement.Clone() : (JsonElement?)null;
        var result = new CodexTerminalResult
        {
            IsSuccess = true,
            ResultText = _lastAgentMessage,
            ThreadId = _threadId,
            Usage = usage,
            Errors = _errors.ToArray(),
            CommandFailures = _commandFailures.ToArray(),
        };

        // A later terminal line replaces this result, and because the malformed flag is cleared, a
        // good terminal line that follows a damaged one takes precedence.
        _terminalResult = result;
        _terminalResultMalformed = false;

        return new CodexStreamEvent
        {
            Kind = CodexEventKind.Result,
            Type = "turn.completed",
            TerminalResult = result,
        };
    }

    private CodexStreamEvent ParseTurnFailed(JsonElement root)
    {
        // Lookup order: error, either as a string or as an object's message, then a top-level
        // message, then reason. Example: {"type":"turn.failed","error":{"message":"quota"}} yields
        // 'quota'.
        var messageText = ExtractErrorMessage(root, "error")
            ?? GetString(root, "message")
            ?? GetString(root, "reason");

        if (!string.IsNullOrWhiteSpace(messageText))
        {
            _errors.Add(messageText);
        }

        // When no message is found, the result text falls back to the last completed agent
        // message.
        var result = new CodexTerminalResult
        {
            IsSuccess = false,
            ResultText = messageText ?? _lastAgentMessage,
            ThreadId = _threadId,
            Errors = _errors.ToArray(),
            CommandFailures = _commandFailures.ToArray(),
        };

        _terminalResult = result;
        _terminalResultMalformed = false;

        return new CodexStreamEvent
        {
            Kind = CodexEventKind.Result,
            Type = "turn.failed",
            TerminalResult = result,
        };
    }

    private static string? ExtractErrorMessage(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var errorElement))
        {
            return null;
        }

        // Only one level is examined: an error object whose message is itself an object or an
        // array yields null.
        return errorElement.ValueKind switch
        {
            JsonValueKind.String => errorElement.GetString(),
            JsonValueKind.Object when errorElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String => message.GetString(),
            _ => null,
        };
    }

    private CodexStreamEvent ParseError(JsonElement root)
    {
        // Unlike turn.failed, an object-valued error field is not unwrapped here, because
        // GetString accepts only strings; CommandFailures is left at its empty default.
        var message = GetString(root, "message") ?? GetString(root, "error");
        if (!string.IsNullOrWhiteSpace(message))
        {
            _errors.Add(message);
        }

        var result = new CodexTerminalResult
        {
            IsSuccess = false,
            ResultText = message,
            ThreadId = _threadId,
            Errors = _errors.ToArray(),
        };

        _terminalResult = result;
        _terminalResultMalformed = false;

        return new CodexStreamEvent
        {
            Kind = CodexEventKind.Result,
            Type = "error",
            TerminalResult = result,
        };
    }

    /// <summary>
    /// Records a malformed-line diagnostic without touching the terminal-malformed flag, so a
    /// missing type never marks the terminal result as damaged.
    /// </summary>
    private CodexStreamEvent MalformedNonTerminal(string diagnostic)
    {
        _diagnostics.Add("malformed_intermediate_json");
        return new CodexStreamEvent
        {
            Kind = CodexEventKind.Malformed,
            Diagnostic = diagnostic,
        };
    }

    /// <summary>
    /// Any non-string value, including JSON null and numbers, reads as null, the same as an absent
    /// property.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            _ => null,
        };
    }

    int ICliStreamParser<CodexStreamEvent>.MaxLineBytes => MaxOutputLineBytes;
}

/// <summary>
/// Streaming event emitted while processing Codex JSONL stdout.
/// </summary>
public sealed class CodexStreamEvent : ICliStreamEvent
{
    public required CodexEventKind Kind { get; init; }
    public string? Type { get; init; }

    /// <summary>Assistant message text, when <see cref="Kind"/> is Assistant.</summary>
    public string? MessageText { get; init; }
    public AgentMessageKind? MessageKind { get; init; }

    /// <summary>Human-readable progress text for tool or system status updates.</summary>
    public string? ProgressText { get; init; }

    /// <summary>Terminal result when the stream reports the end of a turn.</summary>
    public CodexTerminalResult? TerminalResult { get; init; }

    /// <summary>
    /// Its content depends on the event: a readable reason for Malformed events, the raw command
    /// status for command items, the item type for Unknown items, or item_error.
    /// </summary>
    public string? Diagnostic { get; init; }
}

/// <summary>
/// Terminal outcome for a successful or failed Codex turn.
/// </summary>
public sealed class CodexTerminalResult
{
    public required bool IsSuccess { get; init; }

    /// <summary>Final agent message / result text when present.</summary>
    public string? ResultText { get; init; }

    public string? ThreadId { get; init; }

    /// <summary>
    /// Stored as a detached clone, so it stays valid after the source document is disposed.
    /// </summary>
    public JsonElement? Usage { get; init; }

    /// <summary>Non-empty when the stream reported <c>error</c> events, even if the turn succeeded.</summary>
    public IReadOnlyList<string> Errors { get; init; } = [];

    /// <summary>
    /// Entries of the form 'Command failed (exit N): command', accumulated across the whole stream.
    /// </summary>
    public IReadOnlyList<string> CommandFailures { get; init; } = [];

    public bool HasErrors => Errors.Count > 0;
}

/// <summary>
/// Diagnostic metadata about a Codex execution.
/// </summary>
public sealed class CodexExecutionDiagnostics
{
    public string? ThreadId { get; init; }
    public bool? IsSuccess { get; init; }
    public int CommandFailureCount { get; init; }
    public int? ProcessExitCode { get; init; }
    public ProcessCompletionKind? ProcessCompletion { get; init; }
    public IReadOnlyList<string> ParserDiagnostics { get; init; } = [];
}

/// <summary>
/// Codex-specific stream failure.
/// </summary>
public sealed class CodexStreamException : Exception
{
    public CodexStreamException(string message) : base(message)
    {
    }

    public CodexStreamException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
