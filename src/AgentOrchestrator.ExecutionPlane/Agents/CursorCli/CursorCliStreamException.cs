namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

/// <summary>Stream failure while consuming Cursor CLI output.</summary>
public sealed class CursorCliStreamException : Exception
{
    public CursorCliStreamException(string message)
        : base(message)
    {
    }
}
