/*
 * Organization-scoped credential store keyed by reference id. Create stores secret material,
 * delete returns a bool inside a Result, and list returns the organization's strings inside a
 * Result.
 */
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface IOrganizationCredentialStore
{
    Task<Result> CreateAsync(
        Guid organizationId,
        string referenceId,
        SecretMaterial material,
        CancellationToken cancellationToken = default);

    Task<Result<bool>> DeleteAsync(
        Guid organizationId,
        string referenceId,
        CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<string>>> ListAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
