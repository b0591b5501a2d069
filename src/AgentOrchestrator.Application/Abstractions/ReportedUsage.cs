namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Optional token telemetry supplied by an <see cref="ISessionHost"/> when token reporting is enabled on the transport.
/// <para>
/// When present, <c>AgentExecutionService</c> pins the persisted input/output token columns to these reported counts and
/// estimates <c>UsageCostUsd</c> for the run, taking precedence over the backend's configured guidance.
/// </para>
/// </summary>
public sealed record ReportedUsage(int? InputTokens = null, int? OutputTokens = null);

/// <summary>
/// Optional coordination-plane rate-limit authority supplied by an <see cref="ISessionHost"/> when an
/// interactive backend can observe provider HTTP rate-limit headers (for example Responses API SSE).
/// <para>
/// When present, <c>AgentExecutionService</c> applies the observed reset instant to the coordinated
/// serialization scope <b>before</b> releasing the execution lease so the next dispatch waits until the
/// provider-reported reset instead of retrying locally.
/// </para>
/// </summary>
/// <param name="ResetAt">UTC instant the provider reports as the reset boundary.</param>
public sealed record ReportedRateLimit(DateTimeOffset? ResetAt = null);
