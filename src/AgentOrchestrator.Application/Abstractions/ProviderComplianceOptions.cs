namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Bound from <c>ProviderCompliance</c>; only <see cref="Codex"/> and <see cref="CursorIndividual"/> exist
/// (claude-code has no override by design). An override is active when its value names the provider's
/// slug; any other non-empty value is unmatched, so a misspelling is reported rather than taken as consent.
/// </summary>
public sealed class ProviderComplianceOptions
{
    internal const string CodexSlug = "codex";

    internal const string CursorIndividualSlug = "cursor-individual";

    public ProviderComplianceOverride Codex { get; set; } = new();

    public ProviderComplianceOverride CursorIndividual { get; set; } = new();

    /// <summary>The slugs whose override names them, in a fixed order.</summary>
    public IReadOnlyList<string> ActiveOverrideSlugs() =>
        Entries().Where(entry => IsMatch(entry)).Select(entry => entry.Slug).ToArray();

    /// <summary>The override values, as written, that name no slug of their provider.</summary>
    public IReadOnlyList<string> UnmatchedOverrideSlugs() =>
        Entries()
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Value) && !IsMatch(entry))
            .Select(entry => entry.Value!.Trim())
            .ToArray();

    private (string Slug, string? Value)[] Entries() =>
        [(CodexSlug, Codex?.Override), (CursorIndividualSlug, CursorIndividual?.Override)];

    private static bool IsMatch((string Slug, string? Value) entry) =>
        string.Equals(entry.Value?.Trim(), entry.Slug, StringComparison.OrdinalIgnoreCase);
}
