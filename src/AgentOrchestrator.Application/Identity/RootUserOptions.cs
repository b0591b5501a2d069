namespace AgentOrchestrator.Application.Identity;

/// <summary>
/// <c>Identity</c> configuration for the root (super) user roster. The roster is environment-only configuration,
/// not admin-configurable: seeding a root needs bootstrap access before any root exists.
/// </summary>
public sealed class RootUserOptions
{
    public const string SectionName = "Identity";

    /// <summary>Comma-separated e-mail roster of root user(s); the e-mails are matched case-insensitively.</summary>
    public string? RootUserEmails { get; init; }

    /// <summary>The roster's normalized e-mail set (lower-cased, trimmed, case-insensitive).</summary>
    public IReadOnlySet<string> ParseEmails() =>
        (RootUserEmails ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(email => email.ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The roster is parsed again on every call; an empty or whitespace-only roster gives false.
    /// </summary>
    public bool HasAnyRoot => ParseEmails().Count > 0;
}
