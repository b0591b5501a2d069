/*
 * Holds one user's membership in an organization, with their email, display name and role.
 */
namespace AgentOrchestrator.Application.Abstractions;

using AgentOrchestrator.Domain.Identity;

public sealed record OrganizationMembershipDetail(
    Guid Id,
    Guid OrganizationId,
    Guid UserId,
    string Email,
    string DisplayName,
    OrganizationRole Role);
