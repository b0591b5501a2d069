/*
 * Holds one user's membership in a project, with their email and display name.
 */
namespace AgentOrchestrator.Application.Abstractions;

using AgentOrchestrator.Domain.Identity;

public sealed record ProjectMemberDetail(
    Guid Id,
    Guid ProjectId,
    Guid UserId,
    string Email,
    string DisplayName);
