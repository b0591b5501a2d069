/*
 * Immutable invitation record with string role and status; CreatedAt is always present, AcceptedAt
 * and NotifiedAt may be null.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record OrganizationInvitationResponse(
    Guid Id,
    Guid OrganizationId,
    string Email,
    string Role,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? NotifiedAt);
