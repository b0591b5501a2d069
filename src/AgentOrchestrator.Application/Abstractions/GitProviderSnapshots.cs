namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Minimal git provider repository identity for <see cref="IGitProviderMetadataProvider"/>.
/// </summary>
public sealed record GitRepositoryInfo(
    string ExternalId,
    string Name,
    string CloneUrl,
    string DefaultBranch);

/// <summary>
/// Minimal GitHub App installation identity for <see cref="IGitProviderMetadataProvider"/>.
/// </summary>
public sealed record GitHubInstallationInfo(
    long Id,
    string AccountLogin);
