using System.Collections.Concurrent;
using AgentOrchestrator.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.ExecutionPlane.Agents.Codex;

using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// The Codex CLI agent. Process running and streaming live in the base class. This class supplies the
/// command line, the parser, the result mapping and an optional diagnostics capture.
/// </summary>
public sealed class CodexAgent
    : CliAgentBase<CodexOptions, CodexOutputParser, CodexStreamEvent, CodexStreamException>
{
    /// <summary>Last bounded capture per execution id; filled only when CaptureDiagnostics is on.</summary>
    public ConcurrentDictionary<Guid, CodexExecutionDiagnostics> Captures { get; } = new();

    public override string AgentKey => AgentDefinitions.Codex;

    protected override string DisplayName => "Codex";

    public CodexAgent(IProcessExecutor processExecutor, IServiceScopeFactory scopeFactory, CodexOptions? options = null)
        : base(processExecutor, options ?? new CodexOptions(), credentialResolver: null, scopeFactory)
    {
        ArgumentNullException.ThrowIfNull(scopeFactory);
    }

    /// <summary>Test/manual construction without a DI scope factory.</summary>
    public static CodexAgent CreateForTests(
        IProcessExecutor processExecutor,
        CodexOptions? options = null,
        ICredentialResolver? credentialResolver = null) =>
        new(processExecutor, options ?? new CodexOptions(), credentialResolver, scopeFactory: null);

    private CodexAgent(
        IProcessExecutor processExecutor,
        CodexOptions options,
        ICredentialResolver? credentialResolver,
        IServiceScopeFactory? scopeFactory)
        : base(processExecutor, options, credentialResolver, scopeFactory)
    {
    }

    protected override ProcessDefinition BuildProcessDefinition(AgentExecutionContext context, CredentialMaterial credential) =>
        CodexCommandBuilder.Build(context, Options, credential);

    protected override CodexOutputParser CreateParser() => new(Options.MaxOutputLineBytes);

    protected override CodexStreamException CreateStreamException(string message) => new(message);

    protected override string? ResolveProviderSessionId(CodexOutputParser parser) => parser.TerminalResult?.ThreadId;

    protected override AgentResult MapResult(CodexOutputParser parser, ProcessExecutionResult processResult, bool callerCancelled, string? stderrDigest) =>
        CodexOutcomeMapper.Map(
            parser.TerminalResult,
            parser.TerminalResultMalformed,
            processResult,
            callerCancelled,
            stderrDigest,
            lineLimitExceeded: parser.LineLimitExceeded);

    protected override string? SanitizeErrorMessage(string? message) =>
        message is null ? null : CodexOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxErrorLength);

    protected override string? SanitizeStreamMessage(string? message) =>
        message is null ? null : CodexOutcomeMapper.SanitizeDiagnostic(message, maxLength: CliOutcome.MaxStreamLength);

    protected override void OnCapture(
        Guid executionId,
        CliExecutionRun<CodexOutputParser, CodexStreamEvent, CodexStreamException> run,
        ProcessExecutionResult processResult)
    {
        if (!Options.CaptureDiagnostics)
        {
            return;
        }

        var terminal = run.Parser.TerminalResult;
        Captures[executionId] = new CodexExecutionDiagnostics
        {
            ThreadId = terminal?.ThreadId,
            IsSuccess = terminal?.IsSuccess,
            CommandFailureCount = terminal?.CommandFailures.Count ?? 0,
            ProcessExitCode = processResult.ExitCode,
            ProcessCompletion = processResult.Completion,
            ParserDiagnostics = run.Parser.Diagnostics.ToArray(),
        };
    }
}
