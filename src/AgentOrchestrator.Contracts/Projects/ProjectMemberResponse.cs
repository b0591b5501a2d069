/*
 * Project membership record: membership id, project and user ids, plus the user's email and
 * display name.
 */
namespace AgentOrchestrator.Contracts.Projects;

public sealed record ProjectMemberResponse(Guid Id, Guid ProjectId, Guid UserId, string Email, string DisplayName);
