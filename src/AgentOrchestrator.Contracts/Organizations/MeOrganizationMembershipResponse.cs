/*
 * Immutable record of one organization membership: id, name, role string and a tier that may be
 * null.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record MeOrganizationMembershipResponse(
    Guid OrganizationId,
    string OrganizationName,
    string Role,
    string? Tier);
