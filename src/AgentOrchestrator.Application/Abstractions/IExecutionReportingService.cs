/*
 * Reports execution state changes through two progress marks, Preparing and Running, and four
 * terminal ones: Succeeded, Failed, TimedOut and Cancelled. Each call returns a Result that wraps
 * the Execution. Every terminal call can also carry an optional result snapshot, reported usage
 * and provider session id.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Application.Abstractions;

public interface IExecutionReportingService
{
    /// <summary>
    /// The progress marks take only the id and carry no snapshot, usage or session id.
    /// </summary>
    Task<Result<Execution>> MarkPreparingAsync(
        Guid executionId,
        CancellationToken cancellationToken = default);

    Task<Result<Execution>> MarkRunningAsync(
        Guid executionId,
        CancellationToken cancellationToken = default);

    Task<Result<Execution>> MarkSucceededAsync(
        Guid executionId,
        ExecutionResultSnapshot? resultSnapshot = null,
        ReportedUsage? usage = null,
        string? providerSessionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the failure mark takes a required reason and optional rate-limit data.
    /// </summary>
    Task<Result<Execution>> MarkFailedAsync(
        Guid executionId,
        string reason,
        ReportedRateLimit? rateLimit = null,
        ExecutionResultSnapshot? resultSnapshot = null,
        ReportedUsage? usage = null,
        string? providerSessionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The reason is optional here, unlike in MarkFailedAsync.
    /// </summary>
    Task<Result<Execution>> MarkTimedOutAsync(
        Guid executionId,
        string? reason = null,
        ExecutionResultSnapshot? resultSnapshot = null,
        ReportedUsage? usage = null,
        string? providerSessionId = null,
        CancellationToken cancellationToken = default);

    Task<Result<Execution>> MarkCancelledAsync(
        Guid executionId,
        ExecutionResultSnapshot? resultSnapshot = null,
        ReportedUsage? usage = null,
        string? providerSessionId = null,
        CancellationToken cancellationToken = default);
}
