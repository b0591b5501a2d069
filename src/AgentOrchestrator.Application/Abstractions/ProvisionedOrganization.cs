/*
 * Holds what provisioning an organization returns: the organization, the membership and the API
 * key, plus a slug and an already-provisioned flag set through initializers.
 */
namespace AgentOrchestrator.Application.Abstractions;

using AgentOrchestrator.Domain.Identity;

public sealed record ProvisionedOrganization(
    Guid OrganizationId,
    string OrganizationName,
    Guid MembershipId,
    CreatedOrganizationApiKey ApiKey)
{
    public string Slug { get; init; } = null!;
    public bool AlreadyProvisioned { get; init; }
}
