/*
 * Returns a single state string when a GitHub installation is started.
 */
namespace AgentOrchestrator.Contracts.Repositories;

public sealed record InitiateGitHubInstallationResponse(string State);
