namespace AgentOrchestrator.Domain.Organizations;

/// <summary>
/// A company account's subscription tier (ADR-065 §1). The <b>stored value</b>, not just the
/// hierarchy claim's label: until the billing engine (ADR-037) exists there is no paid path, so a
/// migration may only stamp <see cref="Free"/> — calling today's companies "Team" or
/// "Enterprise" would promise a tier nothing can ever reach or downgrade.
/// </summary>
public enum OrganizationTier
{
    /// <summary>
    /// Numeric order follows tier rank from Free upward. Free = 0 is also the default value of an
    /// unset field.
    /// </summary>
    Free = 0,
    Pro = 1,
    Team = 2,
    Enterprise = 3,
}
