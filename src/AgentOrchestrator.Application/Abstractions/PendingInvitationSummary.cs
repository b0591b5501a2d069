namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Summary of one organization the caller has pending (unaccepted) WorkOS invitations for.
/// </summary>
public sealed record PendingInvitationSummary(
    Guid OrganizationId,
    string OrganizationName,
    string Role);
