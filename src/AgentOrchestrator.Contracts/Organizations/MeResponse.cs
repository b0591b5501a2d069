/*
 * Immutable record of a user's id, email, display name, read-only membership list and
 * platform-root flag.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record MeResponse(
    Guid UserId,
    string Email,
    string DisplayName,
    IReadOnlyList<MeOrganizationMembershipResponse> Organizations,
    bool IsPlatformRoot);
