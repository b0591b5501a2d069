/*
 * Request body naming, by id, the repository to link to a project.
 */
namespace AgentOrchestrator.Contracts.Projects;

public sealed record LinkProjectRepositoryRequest(Guid RepositoryId);
