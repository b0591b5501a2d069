/*
 * Data types passed between the output parser and the agent that uses it: the terminal result
 * parsed from the result line, one event per parsed output line, a diagnostics summary of an
 * execution, and the exception type for stream failures. All properties are init-only, so
 * instances do not change after creation.
 */
using System.Text.Json;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;

/// <summary>Parsed terminal <c>result</c> line from <c>copilot --output-format json</c>.</summary>
public sealed class CopilotCliTerminalResult
{
    public int? ExitCode { get; init; }

    public string? SessionId { get; init; }

    public JsonElement? Usage { get; init; }

    /// <summary>
    /// Holds the last non-blank assistant message seen before the result line, not a field of the
    /// result line itself.
    /// </summary>
    public string? ResultText { get; init; }

    public bool TurnCompleted { get; init; }

    public bool Aborted { get; init; }

    /// <summary>Successful terminal result: exit code absent or 0, turn ended, not aborted.</summary>
    public bool IsSuccess => ExitCode is null or 0 && TurnCompleted && !Aborted;
}

/// <summary>One parsed Copilot CLI output line.</summary>
public sealed class CopilotCliStreamEvent : ICliStreamEvent
{
    /// <summary>
    /// Decides which optional fields are set; for example, Malformed events set only Diagnostic,
    /// and Result events carry TerminalResult.
    /// </summary>
    public required CopilotCliEventKind Kind { get; init; }

    public string? Type { get; init; }

    public string? MessageText { get; init; }

    public AgentMessageKind? MessageKind { get; init; }

    public string? ProgressText { get; init; }

    public CopilotCliTerminalResult? TerminalResult { get; init; }

    public string? Diagnostic { get; init; }
}

/// <summary>Diagnostics of a Copilot CLI execution.</summary>
public sealed class CopilotCliExecutionDiagnostics
{
    public string? SessionId { get; init; }

    public bool? IsSuccess { get; init; }

    public bool TurnCompleted { get; init; }

    public bool Aborted { get; init; }

    public int? ProcessExitCode { get; init; }

    public ProcessCompletionKind? ProcessCompletion { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> ParserDiagnostics { get; init; } = Array.Empty<string>();
}

/// <summary>Streaming/parse failure while consuming Copilot CLI output.</summary>
public sealed class CopilotCliStreamException : Exception
{
    public CopilotCliStreamException()
    {
    }

    public CopilotCliStreamException(string message)
        : base(message)
    {
    }

    public CopilotCliStreamException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
