namespace AgentOrchestrator.ExecutionPlane.Processes;

/// <summary>One transport-neutral, timestamped unit of process output (stdout or stderr).</summary>
public sealed record ProcessOutputChunk(string Text, DateTimeOffset Timestamp);
