/*
 * Request body replacing a project's name and optional description; it carries no ids.
 */
namespace AgentOrchestrator.Contracts.Projects;

public sealed record UpdateProjectRequest(string Name, string? Description);
