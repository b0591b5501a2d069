/*
 * Builds a one-line description of a provider's failed HTTP reply. It always includes the provider
 * name and status code, and adds the body's `error.message` only when the body is a JSON object
 * holding that property as an object with a string `message`. Any other body gives just the status
 * sentence ending in a period.
 */
using System.Text.Json;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// A short, bounded description of a provider's non-success reply: the status code and the provider's own
/// <c>error.message</c>, never the raw body.
/// </summary>
public static class ProviderErrorSummary
{
    private const int MaxMessageChars = 300;

    public static string Describe(string providerName, int statusCode, string body)
    {
        var summary = $"{providerName} returned HTTP {statusCode}";
        var message = TryReadErrorMessage(body);
        if (string.IsNullOrWhiteSpace(message))
        {
            return summary + ".";
        }

        // Whitespace runs, including newlines, collapse to single spaces, so "Bad\n  key" becomes
        // "Bad key". A message over 300 chars keeps its first 300 and gains "...".
        var cleaned = string.Join(' ', message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return cleaned.Length > MaxMessageChars
            ? $"{summary}: {cleaned[..MaxMessageChars]}..."
            : $"{summary}: {cleaned}";
    }

    private static string? TryReadErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("error", out var error)
                   && error.ValueKind == JsonValueKind.Object
                   && error.TryGetProperty("message", out var message)
                   && message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON lands here, so the caller gets the plain "X returned HTTP 500." form.
            return null;
        }
    }
}
