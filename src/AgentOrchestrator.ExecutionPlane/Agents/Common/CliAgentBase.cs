/*
 * Runs one agent execution as an external command-line process and turns its outcome into an
 * AgentResult, keeping an observer informed throughout. ExecuteAsync first resolves a credential.
 * If resolution fails or is cancelled, the observer gets a started and a completed notification
 * and no process is launched. Otherwise a CliExecutionRun built around the subclass's parser
 * receives the stdout and stderr callbacks while the executor runs the definition the subclass
 * builds, and the subclass then maps parser state and the process outcome to the result. Every
 * path ends with started then completed notifications, and a provider session id is attached when
 * the subclass supplies one.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.ExecutionPlane.Processes;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// Shared CLI process wrapper: resolve credential, spawn process, stream stdout/stderr,
/// observe typed events, capture exit code and digests, map to <see cref="AgentResult"/>.
/// Provider subclasses supply argv/env/stdin, parser, events, and result mapping.
/// </summary>
public abstract class CliAgentBase<TOptions, TParser, TStreamEvent, TStreamException> : IAgent
    where TOptions : ICliAgentOptions
    where TParser : ICliStreamParser<TStreamEvent>
    where TStreamEvent : ICliStreamEvent
    where TStreamException : Exception
{
    private readonly IProcessExecutor _processExecutor;
    private readonly TOptions _options;
    /// <summary>
    /// Optional; when null, the scope factory and then the host ambient resolver are tried, in that
    /// order.
    /// </summary>
    private readonly ICredentialResolver? _credentialResolver;
    private readonly IServiceScopeFactory? _scopeFactory;

    protected CliAgentBase(
        IProcessExecutor processExecutor,
        TOptions options,
        ICredentialResolver? credentialResolver = null,
        IServiceScopeFactory? scopeFactory = null)
    {
        _processExecutor = processExecutor ?? throw new ArgumentNullException(nameof(processExecutor));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _credentialResolver = credentialResolver;
        _scopeFactory = scopeFactory;
        // Options with a MaxLineBytes of 0 or less are rejected here rather than partway through a
        // run.
        if (_options.MaxLineBytes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxLineBytes must be >= 1.");
        }
    }

    public abstract string AgentKey { get; }

    /// <summary>
    /// Used as the prefix of exception messages; defaults to the agent key.
    /// </summary>
    protected virtual string DisplayName => AgentKey;

    protected TOptions Options => _options;

    public async Task<AgentResult> ExecuteAsync(
        AgentExecutionContext context,
        IAgentObserver observer,
        CancellationToken cancellationToken = default)
    {
        CredentialMaterial credential;
        try
        {
            // Resolution has its own try so credential errors never reach the process stage; a
            // failed result and a null value both end the run with a failure.
            var resolved = await ResolveCredentialAsync(context.AgentResourceId, cancellationToken).ConfigureAwait(false);
            if (resolved.IsFailure || resolved.Value is null)
            {
                // When the resolver supplies no error message, the not-found text is used.
                return await FailBeforeProcessAsync(
                        context,
                        observer,
                        AgentKey,
                        resolved.Error?.Message ?? CredentialResolutionErrors.AgentResourceNotFound)
                    .ConfigureAwait(false);
            }

            credential = resolved.Value;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only caller cancellation lands here; an OperationCanceledException raised while the
            // caller token is not cancelled falls through to the general handler and becomes a
            // failure.
            return await CompleteBeforeProcessAsync(
                    context,
                    observer,
                    AgentKey,
                    AgentResult.Cancelled("Execution cancelled before start."))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Exception text passes through SanitizeErrorMessage before it reaches the observer or
            // the result.
            return await FailBeforeProcessAsync(
                    context,
                    observer,
                    AgentKey,
                    SanitizeErrorMessage($"{DisplayName} execution caught an exception: {ex.Message}"))
                .ConfigureAwait(false);
        }

        // A fresh parser per execution, so parse state from one run never carries into another.
        var parser = CreateParser();
        // The run couples the parser to the observer and the caller token; its stdout and stderr
        // callbacks go to the executor below, and it exposes the stderr tail and digest used in
        // result mapping.
        var run = new CliExecutionRun<TParser, TStreamEvent, TStreamException>(
            executionId: context.ExecutionId,
            agentKey: AgentKey,
            parser: parser,
            observer: observer,
            createStreamException: CreateStreamException,
            sanitizeMessage: SanitizeStreamMessage,
            callerToken: cancellationToken);

        try
        {
            var definition = BuildProcessDefinition(context, credential);
            var processResult = await _processExecutor
                .RunAsync(
                    definition,
                    onStdoutAsync: run.OnStdoutAsync,
                    onStderrAsync: run.OnStderrAsync,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // The started notification is emitted only after the executor returns, just before
            // mapping and completion.
            await run.EmitStartedAsync().ConfigureAwait(false);

            // Hook for subclasses to inspect the run and the process result before mapping; the
            // default does nothing.
            OnCapture(context.ExecutionId, run, processResult);
            // MapResult is told whether the caller cancelled, so the subclass can tell a caller
            // cancellation from other ways the process ended.
            var result = WithProviderSessionId(
                MapResult(run.Parser, processResult, run.CallerCancelled, run.StderrDigest()),
                run.Parser);
            await run.EmitCompletedAsync(result).ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException here is treated as caller cancellation: a Cancelled
            // process result with no exit code, zero character counts and both timestamps set to
            // now is built, keeping only the stderr tail already captured, and mapped with
            // callerCancelled true.
            var result = WithProviderSessionId(MapResult(
                run.Parser,
                new ProcessExecutionResult(ProcessCompletionKind.Cancelled, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)
                {
                    StdoutCharCount = 0,
                    StderrCharCount = 0,
                    StderrTail = run.StderrTail(),
                },
                callerCancelled: true,
                stderrDigest: run.StderrDigest()), run.Parser);
            await run.EmitStartedAsync().ConfigureAwait(false);
            await run.EmitCompletedAsync(result).ConfigureAwait(false);
            return result;
        }
        catch (Exception ex)
        {
            var failure = SanitizeErrorMessage($"{DisplayName} execution caught an exception: {ex.Message}");
            // Even a failure gets the session id if the parser has already seen one.
            var result = WithProviderSessionId(AgentResult.Failure(failure), run.Parser);
            await run.EmitStartedAsync().ConfigureAwait(false);
            await run.EmitCompletedAsync(result).ConfigureAwait(false);
            return result;
        }
    }

    protected abstract ProcessDefinition BuildProcessDefinition(
        AgentExecutionContext context,
        CredentialMaterial credential);

    protected abstract TParser CreateParser();

    protected abstract TStreamException CreateStreamException(string message);

    protected abstract AgentResult MapResult(
        TParser parser,
        ProcessExecutionResult processResult,
        bool callerCancelled,
        string? stderrDigest);

    /// <summary>
    /// Provider session/runtime id attached to the result. Only set when non-empty
    /// (do not fabricate). Default: null.
    /// </summary>
    protected virtual string? ResolveProviderSessionId(TParser parser)
    {
        return null;
    }

    /// <summary>
    /// Example: if ResolveProviderSessionId returns "abc", a copy of the result with
    /// ProviderSessionId "abc" is returned; null, empty or whitespace leaves the result unchanged.
    /// </summary>
    private AgentResult WithProviderSessionId(AgentResult result, TParser parser)
    {
        var sessionId = ResolveProviderSessionId(parser);
        return string.IsNullOrWhiteSpace(sessionId) ? result : result with { ProviderSessionId = sessionId };
    }

    /// <summary>
    /// Returns the message unchanged by default; override to scrub exception text before it reaches
    /// results and observer notifications.
    /// </summary>
    protected virtual string? SanitizeErrorMessage(string? message)
    {
        return message;
    }

    /// <summary>
    /// Stream messages share the error sanitizer unless overridden.
    /// </summary>
    protected virtual string? SanitizeStreamMessage(string? message)
    {
        return SanitizeErrorMessage(message);
    }

    protected virtual void OnCapture(
        Guid executionId,
        CliExecutionRun<TParser, TStreamEvent, TStreamException> run,
        ProcessExecutionResult processResult)
    {
    }

    /// <summary>
    /// Precedence: the injected resolver, else a resolver from a new async scope that is disposed
    /// when the call returns, else the host ambient singleton.
    /// </summary>
    private async Task<Result<CredentialMaterial>> ResolveCredentialAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken)
    {
        if (_credentialResolver is not null)
        {
            return await _credentialResolver.ResolveAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        }

        if (_scopeFactory is not null)
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var resolver = scope.ServiceProvider.GetRequiredService<ICredentialResolver>();
            return await resolver.ResolveAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        }

        return await HostAmbientCredentialResolver.Instance
            .ResolveAsync(agentResourceId, cancellationToken)
            .ConfigureAwait(false);
    }

    private static Task<AgentResult> FailBeforeProcessAsync(
        AgentExecutionContext context,
        IAgentObserver observer,
        string agentKey,
        string? error)
    {
        return CompleteBeforeProcessAsync(
            context,
            observer,
            agentKey,
            AgentResult.Failure(error));
    }

    private static async Task<AgentResult> CompleteBeforeProcessAsync(
        AgentExecutionContext context,
        IAgentObserver observer,
        string agentKey,
        AgentResult result)
    {
        // CancellationToken.None lets both notifications go out even when the caller's token is
        // already cancelled.
        await observer.OnStartedAsync(
                new AgentStartedNotification(context.ExecutionId, agentKey, DateTimeOffset.UtcNow),
                CancellationToken.None)
            .ConfigureAwait(false);
        // The completion message uses the summary and falls back to the error text.
        await observer.OnCompletedAsync(
                new AgentCompletedNotification(
                    context.ExecutionId,
                    result.Status,
                    result.Summary ?? result.Error,
                    DateTimeOffset.UtcNow),
                CancellationToken.None)
            .ConfigureAwait(false);
        return result;
    }
}
