namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

/// <summary>A tool call the Cursor CLI rejected.</summary>
public sealed record CursorCliPermissionDenial(string? ToolName, string? CallId);
