/*
 * Looks up secret material by a string reference id, or only checks whether that reference exists;
 * both calls return a Result.
 */
using AgentOrchestrator.Domain.Common;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

public interface ISecretStore
{
    Task<Result<SecretMaterial>> ResolveAsync(
        string referenceId, CancellationToken cancellationToken = default);

    Task<Result<bool>> ExistsAsync(
        string referenceId, CancellationToken cancellationToken = default);
}
