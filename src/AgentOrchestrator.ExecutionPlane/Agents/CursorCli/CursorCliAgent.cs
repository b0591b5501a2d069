/*
 * Adapts the Cursor CLI to the shared CLI agent base, which runs the process and feeds its output
 * to a parser. This class supplies the command line through CursorCliCommandBuilder and a parser
 * capped at MaxJsonLineBytes. It then maps the parser's terminal result, denials and line-limit
 * flag, together with the process result, into an AgentResult through CursorCliOutcomeMapper. The
 * public constructor needs a scope factory and passes no credential resolver; CreateForTests does
 * the reverse. When CaptureDiagnostics is on, OnCapture keeps a per-execution summary in Captures
 * for the lifetime of the instance.
 */
namespace AgentOrchestrator.ExecutionPlane.Agents.CursorCli;

using System.Collections.Concurrent;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane.Agents.Common;
using AgentOrchestrator.ExecutionPlane.Processes;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Cursor CLI backend. Production code supplies a scope factory for credential resolution;
/// tests use <see cref="CreateForTests"/> with a scripted <see cref="IProcessExecutor"/>.
/// </summary>
public sealed class CursorCliAgent : CliAgentBase<CursorCliOptions, CursorCliOutputParser, CursorCliStreamEvent, CursorCliStreamException>
{
    /// <summary>Durable agent key; see <see cref="AgentDefinitions.CursorCli"/>.</summary>
    public override string AgentKey => AgentDefinitions.CursorCli;

    protected override string DisplayName => "Cursor";

    /// <summary>
    /// Live diagnostics per execution id. Populated only when
    /// <see cref="CursorCliOptions.CaptureDiagnostics"/> is enabled.
    /// </summary>
    public ConcurrentDictionary<Guid, CursorCliExecutionDiagnostics> Captures { get; } = new();

    public CursorCliAgent(IProcessExecutor processExecutor, IServiceScopeFactory scopeFactory, CursorCliOptions? options = null)
        : base(processExecutor, options ?? new CursorCliOptions(), credentialResolver: null, scopeFactory)
    {
        // This path passes a null credential resolver, so the scope factory is required. The check
        // runs only after the base constructor has already been called with it.
        ArgumentNullException.ThrowIfNull(scopeFactory);
    }

    /// <summary>
    /// Test-seam construction that bypasses credential resolution. Production code should
    /// construct via the container, which supplies the scope factory.
    /// </summary>
    public static CursorCliAgent CreateForTests(
        IProcessExecutor processExecutor,
        CursorCliOptions? options = null,
        ICredentialResolver? credentialResolver = null) =>
        new(processExecutor, options ?? new CursorCliOptions(), credentialResolver, scopeFactory: null);

    /// <summary>
    /// Lets CreateForTests pass an explicit resolver with a null scope factory, a combination the
    /// public constructor rejects.
    /// </summary>
    private CursorCliAgent(
        IProcessExecutor processExecutor,
        CursorCliOptions options,
        ICredentialResolver? credentialResolver,
        IServiceScopeFactory? scopeFactory)
        : base(processExecutor, options, credentialResolver, scopeFactory)
    {
    }

    protected override ProcessDefinition BuildProcessDefinition(
        AgentExecutionContext context,
        CredentialMaterial? credential) =>
        CursorCliCommandBuilder.Build(context, Options, credential);

    /// <summary>
    /// The configured line cap is handed to each parser this creates.
    /// </summary>
    protected override CursorCliOutputParser CreateParser() =>
        new(Options.MaxJsonLineBytes);

    protected override CursorCliStreamException CreateStreamException(string message) => new(message);

    protected override string? ResolveProviderSessionId(CursorCliOutputParser parser) => parser.SessionId;

    /// <summary>
    /// Everything the outcome mapper needs comes from parser state. processResult may be null, and
    /// callerCancelled and stderrDigest come from the base.
    /// </summary>
    protected override AgentResult MapResult(
        CursorCliOutputParser parser,
        ProcessExecutionResult? processResult,
        bool callerCancelled,
        string? stderrDigest) =>
        CursorCliOutcomeMapper.Map(
            parser.TerminalResult,
            parser.TerminalResultMalformed,
            processResult,
            callerCancelled,
            stderrDigest,
            parser.LineLimitExceeded,
            parser.Denials);

    /// <summary>
    /// Error text and stream text go through the same sanitizer but are held to different length
    /// caps from CliOutcome.
    /// </summary>
    protected override string SanitizeErrorMessage(string message) =>
        CursorCliOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxErrorLength);

    protected override string SanitizeStreamMessage(string message) =>
        CursorCliOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxStreamLength);

    protected override void OnCapture(
        Guid executionId,
        CliExecutionRun<CursorCliOutputParser, CursorCliStreamEvent, CursorCliStreamException> run,
        ProcessExecutionResult? processResult)
    {
        // With capture off, Captures is never written and stays empty.
        if (!Options.CaptureDiagnostics)
        {
            return;
        }

        var terminal = run.Parser.TerminalResult;
        // The indexer overwrites any earlier entry for the same execution id instead of throwing.
        // IsSuccess stays null without a terminal result, and the exit fields stay null without a
        // process result. ToArray copies the parser diagnostics into a new array.
        Captures[executionId] = new CursorCliExecutionDiagnostics
        {
            SessionId = run.Parser.SessionId,
            IsSuccess = terminal?.IsSuccess,
            DenialCount = run.Parser.Denials.Count,
            ProcessExitCode = processResult?.ExitCode,
            ProcessCompletion = processResult?.Completion,
            ParserDiagnostics = run.Parser.Diagnostics.ToArray()
        };
    }
}
