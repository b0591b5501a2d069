/*
 * Reports whether GitHub is configured and installed; account login and slug may be null.
 */
namespace AgentOrchestrator.Contracts.Repositories;

public sealed record GitHubInstallationStatusResponse(
    bool Configured,
    bool Installed,
    string? AccountLogin,
    string? AppSlug);
