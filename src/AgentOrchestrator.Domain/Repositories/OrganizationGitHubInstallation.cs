using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Repositories;

/// <summary>
/// An organization's link to its GitHub App installation.
/// </summary>
public sealed class OrganizationGitHubInstallation : Entity
{
    public required Guid OrganizationId { get; init; }
}
