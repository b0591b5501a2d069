/*
 * Creates an organization with the given user as its owner and returns the provisioned result or a
 * failure.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface IOrganizationProvisioningService
{
    Task<Result<ProvisionedOrganization>> CreateWithOwnerAsync(
        Guid userId,
        string organizationName,
        CancellationToken cancellationToken = default);
}
