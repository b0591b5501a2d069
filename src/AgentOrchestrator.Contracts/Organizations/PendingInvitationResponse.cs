/*
 * Immutable record holding an organization's id and name with a role string.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record PendingInvitationResponse(
    Guid OrganizationId,
    string OrganizationName,
    string Role);
