/*
 * Immutable record of an email-verified flag plus a pending invitation that may be null.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record OnboardingStateResponse(
    bool EmailVerified,
    PendingInvitationResponse? PendingInvitation);
