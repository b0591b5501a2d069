/*
 * Runs one Claude Messages API execution for a task inside a workspace directory, reporting
 * progress to an observer. ExecuteAsync first rejects a mismatched agent key, unsupported settings
 * or a missing workspace root. Only after those checks does it resolve a credential from a fresh
 * DI scope and read the ANTHROPIC_API_KEY value from it. It then builds a model backend and a
 * fixed set of four workspace tools, runs a ToolLoopHarness on the task prompt, and maps the loop
 * outcome to an AgentResult. Whatever the outcome, including caught exceptions, the observer
 * receives an optional summary message and then a completed notification.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop;
using AgentOrchestrator.ExecutionPlane.Agents.ToolLoop.Tools;
using AgentOrchestrator.ExecutionPlane.Processes;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.ExecutionPlane.Agents.ClaudeApi;

/// <summary>
/// Claude Messages API adapter using harness-owned whitelisted tool execution.
/// API keys are supplied via <see cref="ICredentialResolver"/> and never passed by the caller.
/// </summary>
public sealed class ClaudeApiAgent : IAgent
{
    private readonly HttpClient _httpClient;
    private readonly IProcessExecutor _processExecutor;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Starts from the constructor's options or the defaults; ResolveOptions may overlay a
    /// per-execution model on it.
    /// </summary>
    private readonly ClaudeApiOptions _options;

    public ClaudeApiAgent(
        HttpClient client,
        IProcessExecutor processExecutor,
        IServiceScopeFactory scopeFactory,
        ClaudeApiOptions? options = null)
    {
        _httpClient = client;
        _processExecutor = processExecutor;
        _scopeFactory = scopeFactory;
        _options = options ?? new ClaudeApiOptions();
    }

    /// <summary>
    /// ExecuteAsync compares this key with context.AgentKey ignoring case, so a context meant for
    /// another agent is refused.
    /// </summary>
    public string AgentKey => AgentDefinitions.ClaudeApi;

    public async Task<AgentResult> ExecuteAsync(
        AgentExecutionContext context,
        IAgentObserver observer,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(observer);

        // Sent with CancellationToken.None before any check, so the observer sees a start even for
        // runs rejected below.
        await observer.OnStartedAsync(
            new AgentStartedNotification(context.ExecutionId, AgentKey, DateTimeOffset.UtcNow),
            CancellationToken.None).ConfigureAwait(false);

        AgentResult result;
        try
        {
            // Hard-fail: unsupported settings rejected BEFORE any workspace/credential side effects.
            if (!string.Equals(context.AgentKey, AgentKey, StringComparison.OrdinalIgnoreCase))
            {
                result = AgentResult.Failure($"Unexpected AgentKey '{context.AgentKey}'.", null, null);
            }
            else if (ApiAgentExecutionSettingsPolicy.DescribeUnsupported(context.Settings) is { } unsupportedReason)
            {
                // The reason text from the settings policy becomes the failure message unchanged.
                result = AgentResult.Failure(unsupportedReason, null, null);
            }
            else if (!Directory.Exists(context.Workspace.RootPath))
            {
                result = AgentResult.Failure("Physical workspace root does not exist.", null, null);
            }
            else
            {
                // The scope is disposed only when this branch ends, after the harness run, so the
                // resolver and anything it owns stay alive for the whole run.
                await using var scope = _scopeFactory.CreateAsyncScope();
                var resolver = scope.ServiceProvider.GetRequiredService<ICredentialResolver>();
                var credentialResult = await resolver
                    .ResolveAsync(context.AgentResourceId, cancellationToken)
                    .ConfigureAwait(false);

                if (credentialResult.IsFailure)
                {
                    result = AgentResult.Failure("Credential could not be resolved.", null, null);
                }
                else
                {
                    // The credential is disposed when this block exits, after the harness has
                    // finished using the key.
                    using var credential = credentialResult.Value;

                    // Both a missing entry and a blank value produce the same failure, and the
                    // harness is never started.
                    if (!credential.EnvironmentVariables.TryGetValue("ANTHROPIC_API_KEY", out var apiKey) ||
                        string.IsNullOrWhiteSpace(apiKey))
                    {
                        result = AgentResult.Failure(
                            "Claude API requires an ANTHROPIC_API_KEY credential.", null, null);
                    }
                    else
                    {
                        var model = ResolveOptions(context.Settings);
                        var backend = new ClaudeMessagesModelBackend(_httpClient, apiKey, model);
                        // All four tools get the same working directory through the harness; read,
                        // edit and bash output sizes are capped by each tool's default limit.
                        var tools = new IWorkspaceTool[]
                        {
                            new ReadFileTool(ReadFileTool.DefaultMaxReadBytes),
                            new WriteFileTool(),
                            new EditFileTool(EditFileTool.DefaultMaxFileBytes),
                            new BashExecTool(_processExecutor, BashExecTool.DefaultMaxOutputChars),
                        };
                        var harness = new ToolLoopHarness(backend, tools);

                        // For example, title "Fix login" and description "Crash on submit" give
                        // the prompt "Fix login\nCrash on submit".
                        var prompt = context.Task.Title + "\n" + context.Task.Description;
                        var loopResult = await harness
                            .RunAsync(prompt, context.Workspace.RootPath, cancellationToken)
                            .ConfigureAwait(false);

                        result = ToolLoopOutcomeMapper.Map(loopResult);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reported as Cancelled only when the caller's token was cancelled; an
            // OperationCanceledException from any other source falls through to the generic
            // Failure below.
            result = AgentResult.Cancelled("Claude API execution cancelled.", null, null);
        }
        catch (Exception)
        {
            // Exception details are discarded, and the result carries only this fixed message.
            result = AgentResult.Failure("Claude API execution failed.", null, null);
        }

        // Blank or null summaries produce no assistant message; the completed notification is
        // still sent.
        if (!string.IsNullOrWhiteSpace(result.Summary))
        {
            await observer.OnMessageAsync(
                new AgentMessageNotification(
                    context.ExecutionId,
                    AgentMessageKind.Assistant,
                    result.Summary,
                    DateTimeOffset.UtcNow),
                CancellationToken.None).ConfigureAwait(false);
        }

        // Uses Error only when Summary is null; an empty Summary is passed as is.
        await observer.OnCompletedAsync(
            new AgentCompletedNotification(
                context.ExecutionId,
                result.Status,
                result.Summary ?? result.Error,
                DateTimeOffset.UtcNow),
            CancellationToken.None).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// The with-expression builds a copy, so _options is never changed; for example, settings.Model
    /// " m1 " gives a copy whose Model is "m1".
    /// </summary>
    private ClaudeApiOptions ResolveOptions(AgentExecutionSettings settings)
    {
        // Only the model string is applied.
        if (!string.IsNullOrWhiteSpace(settings.Model))
            return _options with { Model = settings.Model.Trim() };
        return _options;
    }
}
