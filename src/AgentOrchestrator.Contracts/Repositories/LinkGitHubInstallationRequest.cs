/*
 * Pairs a numeric GitHub installation id with a state string for linking.
 */
namespace AgentOrchestrator.Contracts.Repositories;

public sealed record LinkGitHubInstallationRequest(long InstallationId, string State);
