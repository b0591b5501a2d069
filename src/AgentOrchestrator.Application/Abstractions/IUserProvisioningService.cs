using AgentOrchestrator.Domain.Identity;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Maps an external identity subject to a local user.
/// </summary>
public interface IUserProvisioningService
{
    /// <summary>
    /// Resolves (or provisions) the local user for an authenticated external subject.
    /// </summary>
    Task<User> GetOrCreateAsync(
        string externalId, string email, string displayName, bool emailVerified = false,
        CancellationToken cancellationToken = default);
}
