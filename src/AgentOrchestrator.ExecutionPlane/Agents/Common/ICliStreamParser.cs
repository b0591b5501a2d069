namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// Incremental parser of a CLI's JSON-lines stdout. <see cref="Append"/> and <see cref="Flush"/> are lazy
/// iterators: text is consumed only while the result is enumerated.
/// </summary>
public interface ICliStreamParser<TEvent>
    where TEvent : ICliStreamEvent
{
    int MaxLineBytes { get; }

    /// <summary>Latched once a line went over <see cref="MaxLineBytes"/>; all later input is dropped.</summary>
    bool LineLimitExceeded { get; }

    IEnumerable<TEvent> Append(string text);

    /// <summary>Parses a final line that has no trailing newline; called once the stream has ended.</summary>
    IEnumerable<TEvent> Flush();
}
