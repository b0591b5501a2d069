/*
 * Request body naming, by id, the user to grant project membership.
 */
namespace AgentOrchestrator.Contracts.Projects;

public sealed record GrantProjectMemberRequest(Guid UserId);
