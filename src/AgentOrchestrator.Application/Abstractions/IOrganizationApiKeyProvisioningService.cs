namespace AgentOrchestrator.Application.Abstractions;

public interface IOrganizationApiKeyProvisioningService
{
    /// <summary>
    /// The returned value is the only place the raw key appears.
    /// </summary>
    Task<CreatedOrganizationApiKey> CreateAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>Idempotent; pass organizationId to scope the revocation to a tenant (other tenants get false).</summary>
    Task<bool> RevokeAsync(
        Guid apiKeyId,
        Guid? organizationId = null,
        CancellationToken cancellationToken = default);
}
