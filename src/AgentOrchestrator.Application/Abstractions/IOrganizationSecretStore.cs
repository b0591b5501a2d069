using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Organization-scoped secret storage. The inherited ISecretStore Create and
/// Delete methods are deliberately not callable on this derived interface: any
/// caller holding IOrganizationSecretStore must not be able to mutate platform
/// secrets through a fake Organization context. The base methods remain able
/// to throw NotSupportedException so a caller escape still fails closed.
/// </summary>
public interface IOrganizationSecretStore : ISecretStore
{
    /// <summary>
    /// Resolution always takes the tenant id, so a reference id alone cannot reach another
    /// organization's secret.
    /// </summary>
    Task<Result<SecretMaterial>> ResolveAsync(
        Guid organizationId,
        string referenceId,
        CancellationToken cancellationToken = default);

    Task<Result<bool>> ExistsAsync(
        Guid organizationId,
        string referenceId,
        CancellationToken cancellationToken = default);
}
