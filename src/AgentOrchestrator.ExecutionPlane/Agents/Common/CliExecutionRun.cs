using System.Text;
using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// The state of one CLI run: feeds stdout to the parser and forwards its events to the observer, keeps a
/// bounded stderr tail, and sends Started and Completed exactly once each.
/// </summary>
public sealed class CliExecutionRun<TParser, TStreamEvent, TStreamException>
    where TParser : ICliStreamParser<TStreamEvent>
    where TStreamEvent : ICliStreamEvent
    where TStreamException : Exception
{
    private const int MaxStderrTailChars = 4096;
    private const int MaxStderrDigestChars = 300;

    private readonly Guid _executionId;
    private readonly string _agentKey;
    private readonly IAgentObserver _observer;
    private readonly Func<string, TStreamException> _createStreamException;
    private readonly Func<string?, string?> _sanitizeMessage;
    private readonly CancellationToken _callerToken;
    private readonly StringBuilder _stderrTail = new();
    private int _started;
    private int _flushed;
    private int _completed;

    public CliExecutionRun(
        Guid executionId,
        string agentKey,
        TParser parser,
        IAgentObserver observer,
        Func<string, TStreamException> createStreamException,
        Func<string?, string?> sanitizeMessage,
        CancellationToken callerToken = default)
    {
        _executionId = executionId;
        _agentKey = agentKey;
        Parser = parser;
        _observer = observer;
        _createStreamException = createStreamException;
        _sanitizeMessage = sanitizeMessage;
        _callerToken = callerToken;
    }

    public TParser Parser { get; }

    /// <summary>The caller's token was cancelled, so the run ended because the caller asked it to.</summary>
    public bool CallerCancelled => _callerToken.IsCancellationRequested;

    public async Task OnStdoutAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken)
    {
        await ForwardAsync(Parser.Append(chunk.Text)).ConfigureAwait(false);
        // Throwing makes the executor stop the process: the stream boundary can no longer be trusted.
        if (Parser.LineLimitExceeded)
        {
            throw _createStreamException($"{_agentKey} stdout line exceeded {Parser.MaxLineBytes} bytes.");
        }
    }

    public Task OnStderrAsync(ProcessOutputChunk chunk, CancellationToken cancellationToken)
    {
        lock (_stderrTail)
        {
            _stderrTail.Append(chunk.Text);
            if (_stderrTail.Length > MaxStderrTailChars)
            {
                _stderrTail.Remove(0, _stderrTail.Length - MaxStderrTailChars);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends Started if no stdout event did. Called once the process has ended, so the first call also
    /// parses a final line that has no trailing newline before the result is read from the parser.
    /// </summary>
    public async Task EmitStartedAsync()
    {
        await SendStartedAsync().ConfigureAwait(false);
        if (Interlocked.Exchange(ref _flushed, 1) == 0)
        {
            await ForwardAsync(Parser.Flush()).ConfigureAwait(false);
        }
    }

    public async Task EmitCompletedAsync(AgentResult result)
    {
        await SendStartedAsync().ConfigureAwait(false);
        if (Interlocked.Exchange(ref _completed, 1) == 0)
        {
            await _observer.OnCompletedAsync(
                    new AgentCompletedNotification(_executionId, result.Status, result.Summary ?? result.Error, DateTimeOffset.UtcNow),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>The end of stderr on one sanitised line, or null when stderr was empty.</summary>
    public string? StderrDigest()
    {
        var tail = StderrTail();
        if (tail is null)
        {
            return null;
        }

        var line = string.Join(' ', tail.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (line.Length > MaxStderrDigestChars)
        {
            line = "…" + line[^MaxStderrDigestChars..];
        }

        return line.Length == 0 ? null : _sanitizeMessage(line);
    }

    /// <summary>The last few KiB of stderr, or null when stderr was blank.</summary>
    public string? StderrTail()
    {
        lock (_stderrTail)
        {
            return string.IsNullOrWhiteSpace(_stderrTail.ToString()) ? null : _stderrTail.ToString();
        }
    }

    private async Task ForwardAsync(IEnumerable<TStreamEvent> events)
    {
        foreach (var evt in events)
        {
            await SendStartedAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(evt.MessageText) && evt.MessageKind is { } kind
                && _sanitizeMessage(evt.MessageText) is { Length: > 0 } message)
            {
                await _observer.OnMessageAsync(
                        new AgentMessageNotification(_executionId, kind, message, DateTimeOffset.UtcNow),
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            else if (!string.IsNullOrWhiteSpace(evt.ProgressText)
                     && _sanitizeMessage(evt.ProgressText) is { Length: > 0 } progress)
            {
                await _observer.OnProgressAsync(
                        new AgentProgressNotification(_executionId, progress, DateTimeOffset.UtcNow),
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }

    private Task SendStartedAsync() =>
        Interlocked.Exchange(ref _started, 1) == 0
            ? _observer.OnStartedAsync(new AgentStartedNotification(_executionId, _agentKey, DateTimeOffset.UtcNow), CancellationToken.None)
            : Task.CompletedTask;
}
