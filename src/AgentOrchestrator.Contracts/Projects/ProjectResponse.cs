/*
 * Project data as returned: ids for the project and its organization, name, and optional
 * description.
 */
namespace AgentOrchestrator.Contracts.Projects;

public sealed record ProjectResponse(Guid Id, Guid OrganizationId, string Name, string? Description);
