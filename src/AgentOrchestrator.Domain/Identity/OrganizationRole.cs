namespace AgentOrchestrator.Domain.Identity;

/// <summary>
/// A member's role within an organization.
/// </summary>
public enum OrganizationRole
{
    /// <summary>
    /// Explicit values; append new roles rather than renumber.
    /// </summary>
    Owner = 0,
    Member = 1,
}
