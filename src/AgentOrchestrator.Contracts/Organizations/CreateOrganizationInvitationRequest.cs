/*
 * Immutable record carrying an invitee's email and role, both as plain strings.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record CreateOrganizationInvitationRequest(
    string Email,
    string Role);
