using System.Net;
using System.Net.Http.Headers;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// A model provider refused a request because of a rate limit or capacity shortage; <see cref="ResetAt"/> is
/// when the provider said it may be retried, if it said so.
/// </summary>
public sealed class ProviderRateLimitException(string message, DateTimeOffset? resetAt) : Exception(message)
{
    public DateTimeOffset? ResetAt { get; } = resetAt;

    /// <summary>HTTP 429, or an error body naming a rate limit or an overload.</summary>
    public static bool IsRateLimitStatus(HttpStatusCode status, string body) =>
        status == HttpStatusCode.TooManyRequests
        || body.Contains("rate_limit", StringComparison.OrdinalIgnoreCase)
        || body.Contains("overloaded_error", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The reset time from <c>retry-after</c> (seconds or a date), else from the provider's
    /// <c>*-reset</c> headers holding a timestamp; <c>null</c> when none is given.
    /// </summary>
    public static DateTimeOffset? ReadResetAt(HttpResponseHeaders headers, DateTimeOffset now)
    {
        if (headers.RetryAfter is { } retryAfter)
        {
            if (retryAfter.Delta is { } delta)
            {
                return now + delta;
            }

            if (retryAfter.Date is { } date)
            {
                return date;
            }
        }

        foreach (var header in headers)
        {
            if (header.Key.EndsWith("-reset", StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.TryParse(header.Value.FirstOrDefault(), out var resetAt))
            {
                return resetAt;
            }
        }

        return null;
    }
}
