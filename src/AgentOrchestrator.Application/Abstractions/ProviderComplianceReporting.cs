namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Texts a host logs about its <see cref="ProviderComplianceOptions"/>.
/// </summary>
public static class ProviderComplianceReporting
{
    /// <summary>The disclaimer for an active override, or null for a slug that has none.</summary>
    public static string? DisclaimerFor(string slug) => slug switch
    {
        ProviderComplianceOptions.CodexSlug =>
            "Provider compliance override active for 'codex': Subscription codex resources may run work for people " +
            "other than the plan's owner. The provider's terms may not allow a personal plan to be shared; the " +
            "operator who set ProviderCompliance:Codex:Override has accepted that risk.",
        ProviderComplianceOptions.CursorIndividualSlug =>
            "Provider compliance override active for 'cursor-individual': individual Cursor plans may run work for " +
            "people other than the plan's owner. The provider's terms may not allow a personal plan to be shared; the " +
            "operator who set ProviderCompliance:CursorIndividual:Override has accepted that risk.",
        _ => null,
    };

    /// <summary>The warning for an override value that names no known slug.</summary>
    public static string UnmatchedOverrideWarning(string entry) =>
        $"Provider compliance override '{entry}' matches no known slug ('{ProviderComplianceOptions.CodexSlug}', " +
        $"'{ProviderComplianceOptions.CursorIndividualSlug}') and has no effect; the restriction stays in force. " +
        "Set the override to the provider's own slug to attest to the risk.";
}
