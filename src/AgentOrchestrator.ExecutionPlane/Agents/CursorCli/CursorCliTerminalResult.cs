namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

/// <summary>The terminal <c>result</c> line of a Cursor CLI run.</summary>
public sealed class CursorCliTerminalResult
{
    public required string Subtype { get; init; }
    public required bool IsError { get; init; }
    public string? ResultText { get; init; }
    public string? SessionId { get; init; }

    public bool IsSuccess => !IsError && string.Equals(Subtype, "success", StringComparison.Ordinal);
}
