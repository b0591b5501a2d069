/*
 * Reports each lifecycle transition of an execution to the Control Plane as a POST to a
 * transition-specific path, turning HTTP outcomes into Result values instead of exceptions.
 * Preparing and running send no body. Succeeded and cancelled send summary, pull request URL,
 * token usage and provider session. Failed and timed-out also send a reason and rate-limit fields.
 * Network exceptions from SendAsync still propagate to the caller.
 */
namespace AgentOrchestrator.LocalAgent;

using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.Executions;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;
using System.Net;
using System.Net.Http.Json;

/// <summary>Reports worker lifecycle transitions to the Control Plane over the outbound transport.</summary>
public sealed class HttpExecutionReportingService(IHttpClientFactory clients) : IExecutionReportingService
{
    public Task<Result<Execution>> MarkPreparingAsync(Guid executionId, CancellationToken cancellationToken = default)
        => ReportAsync(executionId, "preparing", null, cancellationToken);

    public Task<Result<Execution>> MarkRunningAsync(Guid executionId, CancellationToken cancellationToken = default)
        => ReportAsync(executionId, "running", null, cancellationToken);

    public Task<Result<Execution>> MarkSucceededAsync(Guid executionId, ExecutionResultSnapshot? resultSnapshot = null, ReportedUsage? usage = null, string? providerSessionId = null, CancellationToken cancellationToken = default)
        => ReportAsync(
            executionId,
            "succeeded",
            JsonContent.Create(new ExecutionReportResultRequest(
                resultSnapshot?.Summary,
                resultSnapshot?.Artifacts?.PullRequestUrl,
                usage?.InputTokens,
                usage?.OutputTokens,
                providerSessionId)),
            cancellationToken);

    /// <summary>
    /// The rate-limited flag is true exactly when a rate limit is passed; for example, a null
    /// rateLimit sends false and a null reset time.
    /// </summary>
    public Task<Result<Execution>> MarkFailedAsync(Guid executionId, string reason, ReportedRateLimit? rateLimit = null, ExecutionResultSnapshot? resultSnapshot = null, ReportedUsage? usage = null, string? providerSessionId = null, CancellationToken cancellationToken = default)
        => ReportAsync(
            executionId,
            "failed",
            JsonContent.Create(new ExecutionReportReasonRequest(
                reason,
                rateLimit is not null,
                rateLimit?.ResetAt,
                resultSnapshot?.Summary,
                resultSnapshot?.Artifacts?.PullRequestUrl,
                usage?.InputTokens,
                usage?.OutputTokens,
                providerSessionId)),
            cancellationToken);

    /// <summary>
    /// A time-out never reports a rate limit, so the flag is fixed to false and the reset time to
    /// null.
    /// </summary>
    public Task<Result<Execution>> MarkTimedOutAsync(Guid executionId, string? reason = null, ExecutionResultSnapshot? resultSnapshot = null, ReportedUsage? usage = null, string? providerSessionId = null, CancellationToken cancellationToken = default)
        => ReportAsync(
            executionId,
            "timed-out",
            JsonContent.Create(new ExecutionReportReasonRequest(
                reason,
                false,
                null,
                resultSnapshot?.Summary,
                resultSnapshot?.Artifacts?.PullRequestUrl,
                usage?.InputTokens,
                usage?.OutputTokens,
                providerSessionId)),
            cancellationToken);

    public Task<Result<Execution>> MarkCancelledAsync(Guid executionId, ExecutionResultSnapshot? resultSnapshot = null, ReportedUsage? usage = null, string? providerSessionId = null, CancellationToken cancellationToken = default)
        => ReportAsync(
            executionId,
            "cancelled",
            JsonContent.Create(new ExecutionReportResultRequest(
                resultSnapshot?.Summary,
                resultSnapshot?.Artifacts?.PullRequestUrl,
                usage?.InputTokens,
                usage?.OutputTokens,
                providerSessionId)),
            cancellationToken);

    /// <summary>
    /// Disposing the request also disposes any JSON content built by the public methods.
    /// </summary>
    private async Task<Result<Execution>> ReportAsync(
        Guid executionId,
        string transition,
        HttpContent? content,
        CancellationToken cancellationToken)
    {
        var client = clients.CreateClient(ControlPlaneHttpClient.Name);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"/api/executions/{executionId:D}/report/{transition}")
        {
            Content = content
        };
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Success carries a null Execution, so callers get only the outcome and must not
        // dereference the value.
        if (response.IsSuccessStatusCode)
            return Result.Success<Execution>(null!);

        return Result.Failure<Execution>(ToDomainError(response.StatusCode));
    }

    /// <summary>
    /// Maps 403, 404 and 409 to matching domain errors; any other failure, such as 500, becomes a
    /// validation error whose message includes "HTTP 500". NotFound uses Guid.Empty rather than the
    /// execution id.
    /// </summary>
    private static DomainError ToDomainError(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Forbidden => DomainError.Forbidden(),
        HttpStatusCode.NotFound => DomainError.NotFound(nameof(Execution), Guid.Empty),
        HttpStatusCode.Conflict => DomainError.Conflict("Control Plane rejected the execution transition."),
        _ => DomainError.Validation($"Control Plane rejected the execution transition with HTTP {(int)statusCode}.")
    };
}
