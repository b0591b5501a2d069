namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// One provider's compliance override. <see cref="Override"/> is an attestation: it must name the
/// provider's own slug (for example <c>codex</c>) to take effect.
/// </summary>
public sealed class ProviderComplianceOverride
{
    public string? Override { get; set; }
}
