namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>Settings every coding-CLI adapter shares with <see cref="CliAgentBase{TOptions,TParser,TStreamEvent,TStreamException}"/>.</summary>
public interface ICliAgentOptions
{
    /// <summary>Upper bound in UTF-8 bytes for one stdout line; must be at least 1.</summary>
    int MaxLineBytes { get; }
}
