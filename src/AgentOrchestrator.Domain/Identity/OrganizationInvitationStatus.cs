namespace AgentOrchestrator.Domain.Identity;

/// <summary>
/// The pending → accepted/revoked states of an invitation. Values (0..2) are persisted — any
/// reorder is a migration (ADR-034 §8).
/// </summary>
public enum OrganizationInvitationStatus
{
    /// <summary>
    /// Only Pending is non-terminal.
    /// </summary>
    Pending = 0,
    Accepted = 1,
    Revoked = 2,
}
