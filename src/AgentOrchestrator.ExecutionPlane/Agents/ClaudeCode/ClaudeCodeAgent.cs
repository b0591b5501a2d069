/*
 * Adapts the generic CLI agent pipeline to Claude Code by filling in what CliAgentBase is
 * parameterised over: the command line comes from ClaudeCodeCommandBuilder, parsing from a
 * ClaudeCodeOutputParser sized by Options.MaxJsonLineBytes, and outcome mapping and message
 * sanitising from ClaudeCodeOutcomeMapper. The parser's terminal result is the state these hooks
 * share: the session id, the mapped result and the optional diagnostics capture all read it. The
 * public constructor requires a scope factory and passes no credential resolver, while
 * CreateForTests may pass a resolver and no scope factory.
 */
using System.Collections.Concurrent;
using AgentOrchestrator.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeCode;

using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Agents.Common;

public sealed class ClaudeCodeAgent
    : CliAgentBase<ClaudeCodeOptions, ClaudeCodeOutputParser, ClaudeCodeStreamEvent, ClaudeCodeStreamException>
{
    /// <summary>Optional test/diagnostics hook: last bounded capture keyed by execution id.</summary>
    public ConcurrentDictionary<Guid, ClaudeCodeExecutionDiagnostics> Captures { get; } = new();

    public override string AgentKey => AgentDefinitions.ClaudeCode;

    protected override string DisplayName => "Claude Code";

    public ClaudeCodeAgent(IProcessExecutor processExecutor, IServiceScopeFactory scopeFactory, ClaudeCodeOptions? options = null)
        : base(
            processExecutor,
            options ?? new ClaudeCodeOptions(),
            credentialResolver: null,
            scopeFactory)
    {
        // The base constructor has already received scopeFactory by the time this check runs, but
        // a null still fails construction on this public path.
        ArgumentNullException.ThrowIfNull(scopeFactory);
    }

    /// <summary>
    /// Test/manual construction path without DI scope factory. Runtime product code should use
    /// <see cref="ClaudeCodeAgent(IProcessExecutor,IServiceScopeFactory,ClaudeCodeOptions)"/>.
    /// </summary>
    public static ClaudeCodeAgent CreateForTests(
        IProcessExecutor processExecutor,
        ClaudeCodeOptions? options = null,
        ICredentialResolver? credentialResolver = null)
    {
        return new ClaudeCodeAgent(processExecutor, options ?? new ClaudeCodeOptions(), credentialResolver, scopeFactory: null);
    }

    /// <summary>
    /// Has no null check, so it is the only path that can build an agent without a scope factory.
    /// </summary>
    private ClaudeCodeAgent(
        IProcessExecutor processExecutor,
        ClaudeCodeOptions options,
        ICredentialResolver? credentialResolver,
        IServiceScopeFactory? scopeFactory)
        : base(processExecutor, options, credentialResolver, scopeFactory)
    {
    }

    protected override ProcessDefinition BuildProcessDefinition(AgentExecutionContext context, CredentialMaterial? credential)
    {
        return ClaudeCodeCommandBuilder.Build(context, Options, credential);
    }

    protected override ClaudeCodeOutputParser CreateParser() => new(Options.MaxJsonLineBytes);

    protected override ClaudeCodeStreamException CreateStreamException(string message) => new(message);

    /// <summary>
    /// Null when the stream produced no terminal result.
    /// </summary>
    protected override string? ResolveProviderSessionId(ClaudeCodeOutputParser parser)
        => parser.TerminalResult?.SessionId;

    protected override AgentResult MapResult(ClaudeCodeOutputParser parser, ProcessExecutionResult? processResult, bool callerCancelled, string? stderrDigest)
    {
        return ClaudeCodeOutcomeMapper.Map(
            parser.TerminalResult,
            parser.TerminalResultMalformed,
            processResult,
            callerCancelled,
            stderrDigest,
            lineLimitExceeded: parser.LineLimitExceeded);
    }

    /// <summary>
    /// Error messages and stream messages share one sanitiser but are cut to different lengths,
    /// CliOutcome.MaxErrorLength versus CliOutcome.MaxStreamLength.
    /// </summary>
    protected override string SanitizeErrorMessage(string message)
        => ClaudeCodeOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxErrorLength);

    protected override string SanitizeStreamMessage(string message)
        => ClaudeCodeOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxStreamLength);

    protected override void OnCapture(Guid executionId, CliExecutionRun<ClaudeCodeOutputParser, ClaudeCodeStreamEvent, ClaudeCodeStreamException> run, ProcessExecutionResult? processResult)
    {
        if (!Options.CaptureDiagnostics)
        {
            return;
        }

        // Terminal is null when no result line was parsed; every field taken from it is then null
        // and PermissionDenialCount is 0. The parser diagnostics are copied with ToArray, so the
        // stored record does not change if the parser adds more entries later.
        var terminal = run.Parser.TerminalResult;
        Captures[executionId] = new ClaudeCodeExecutionDiagnostics
        {
            SessionId = terminal?.SessionId,
            TotalCostUsd = terminal?.TotalCostUsd,
            TerminalReason = terminal?.TerminalReason,
            Subtype = terminal?.Subtype,
            IsError = terminal?.IsError,
            PermissionDenialCount = terminal?.PermissionDenials.Count ?? 0,
            ProcessExitCode = processResult?.ExitCode,
            ProcessCompletion = processResult?.Completion,
            ParserDiagnostics = run.Parser.Diagnostics.ToArray(),
        };
    }
}
