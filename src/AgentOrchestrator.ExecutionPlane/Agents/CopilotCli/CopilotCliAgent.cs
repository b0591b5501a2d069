/*
 * Adapts the Copilot CLI to the shared CLI agent base, which runs the process and streams its
 * output. The base calls back into this class for the command line (via CopilotCliCommandBuilder),
 * a parser limited by MaxJsonLineBytes, the provider session id, and the mapping of the parser's
 * terminal result and the process result to an AgentResult. Error and stream messages share one
 * sanitizer with different caps: 400 chars for errors and 8,000 for stream messages. When
 * CaptureDiagnostics is on, OnCapture stores a snapshot of the run per execution id in Captures.
 */
using System.Collections.Concurrent;
using AgentOrchestrator.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.ExecutionPlane.Agents.CopilotCli;

using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// The GitHub Copilot CLI agent. Process running and streaming live in the base class. This class supplies
/// the command line, the parser, the result mapping and an optional diagnostics capture.
/// </summary>
public sealed class CopilotCliAgent
    : CliAgentBase<CopilotCliOptions, CopilotCliOutputParser, CopilotCliStreamEvent, CopilotCliStreamException>
{
    /// <summary>Last bounded capture per execution id; filled only when CaptureDiagnostics is on.</summary>
    public ConcurrentDictionary<Guid, CopilotCliExecutionDiagnostics> Captures { get; } = new();

    public override string AgentKey => AgentDefinitions.CopilotCli;

    protected override string DisplayName => "Copilot CLI";

    /// <summary>
    /// A null options argument falls back to the defaults. No credential resolver is passed on this
    /// path. The scope factory is handed to the base before the null check below rejects it.
    /// </summary>
    public CopilotCliAgent(IProcessExecutor processExecutor, IServiceScopeFactory scopeFactory, CopilotCliOptions? options = null)
        : base(processExecutor, options ?? new CopilotCliOptions(), credentialResolver: null, scopeFactory)
    {
        ArgumentNullException.ThrowIfNull(scopeFactory);
    }

    /// <summary>Test/manual construction without a DI scope factory.</summary>
    public static CopilotCliAgent CreateForTests(
        IProcessExecutor processExecutor,
        CopilotCliOptions? options = null,
        ICredentialResolver? credentialResolver = null) =>
        new(processExecutor, options ?? new CopilotCliOptions(), credentialResolver, scopeFactory: null);

    /// <summary>
    /// Reached only through CreateForTests. That path accepts a null scope factory and an explicit
    /// credential resolver.
    /// </summary>
    private CopilotCliAgent(
        IProcessExecutor processExecutor,
        CopilotCliOptions options,
        ICredentialResolver? credentialResolver,
        IServiceScopeFactory? scopeFactory)
        : base(processExecutor, options, credentialResolver, scopeFactory)
    {
    }

    protected override ProcessDefinition BuildProcessDefinition(AgentExecutionContext context, CredentialMaterial credential) =>
        CopilotCliCommandBuilder.Build(context, Options, credential);

    /// <summary>
    /// The parser's line limit comes from MaxJsonLineBytes, which defaults to 4 MiB.
    /// </summary>
    protected override CopilotCliOutputParser CreateParser() => new(Options.MaxJsonLineBytes);

    protected override CopilotCliStreamException CreateStreamException(string message) => new(message);

    protected override string? ResolveProviderSessionId(CopilotCliOutputParser parser) => parser.SessionId;

    /// <summary>
    /// lineLimitExceeded is read from the parser, so an over-long line is reported even if the
    /// process itself ended normally.
    /// </summary>
    protected override AgentResult MapResult(CopilotCliOutputParser parser, ProcessExecutionResult processResult, bool callerCancelled, string? stderrDigest) =>
        CopilotCliOutcomeMapper.Map(
            parser.TerminalResult,
            parser.TerminalResultMalformed,
            processResult,
            callerCancelled,
            stderrDigest,
            lineLimitExceeded: parser.LineLimitExceeded);

    protected override string? SanitizeErrorMessage(string? message) =>
        message is null ? null : CopilotCliOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxErrorLength);

    protected override string? SanitizeStreamMessage(string? message) =>
        message is null ? null : CopilotCliOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxStreamLength);

    protected override void OnCapture(
        Guid executionId,
        CliExecutionRun<CopilotCliOutputParser, CopilotCliStreamEvent, CopilotCliStreamException> run,
        ProcessExecutionResult processResult)
    {
        // CaptureDiagnostics is off by default, so Captures stays empty unless it is enabled.
        if (!Options.CaptureDiagnostics)
        {
            return;
        }

        // The indexer replaces any earlier capture for the same execution id. ToArray copies the
        // parser's diagnostics as they are at this point. IsSuccess is null when no terminal
        // result was parsed.
        Captures[executionId] = new CopilotCliExecutionDiagnostics
        {
            SessionId = run.Parser.SessionId,
            IsSuccess = run.Parser.TerminalResult?.IsSuccess,
            TurnCompleted = run.Parser.TurnCompleted,
            Aborted = run.Parser.Aborted,
            ProcessExitCode = processResult.ExitCode,
            ProcessCompletion = processResult.Completion,
            ParserDiagnostics = run.Parser.Diagnostics.ToArray(),
        };
    }
}
