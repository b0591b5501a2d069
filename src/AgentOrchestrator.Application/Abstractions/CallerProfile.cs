/*
 * Describes a caller and each of their organization memberships with its role and tier; email and
 * display name may be null.
 */
using AgentOrchestrator.Domain.Identity;
using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

public sealed record CallerProfile(
    Guid UserId,
    string? Email,
    string? DisplayName,
    IReadOnlyList<CallerOrganizationMembership> Organizations);

public sealed record CallerOrganizationMembership(
    Guid OrganizationId,
    string OrganizationName,
    OrganizationRole Role,
    OrganizationTier Tier);
