/*
 * Project creation request with its organization id, required name, and optional description; it
 * implements IOrganizationScopedRequest.
 */
using AgentOrchestrator.Contracts.Common;

namespace AgentOrchestrator.Contracts.Projects;

public sealed record CreateProjectRequest(Guid OrganizationId, string Name, string? Description) : IOrganizationScopedRequest;
