/*
 * Request and response records for organization membership roles, owner invitations and billing:
 * upgrade checkout and billing portal sessions. They hold only data, and role, status and tier are
 * plain strings that nothing here checks.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record ChangeOrganizationMembershipRoleRequest(string Role);

public sealed record OrganizationMembershipResponse(
    Guid Id,
    Guid OrganizationId,
    Guid UserId,
    string Email,
    string DisplayName,
    string Role);

public sealed record OrganizationResponse(Guid Id, string Name, string Slug);

public sealed record CreateOwnerInvitationRequest(string Email);

/// <summary>
/// ExpiresAt is nullable, so an invitation can be returned without an expiry time.
/// </summary>
public sealed record OwnerInvitationResponse(
    string Id,
    string Email,
    string Status,
    string Url,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt);

public sealed record CreateUpgradeCheckoutSessionRequest(string TargetTier);

public sealed record UpgradeCheckoutSessionResponse(string CheckoutUrl);

public sealed record BillingPortalSessionResponse(string PortalUrl);
