using AgentOrchestrator.Domain.Common;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// The returned URL is short-lived, so callers should redirect to it at once rather than store it.
/// </summary>
public interface IStripeCustomerPortalService
{
    /// <summary>
    /// Creates a short-lived Stripe Customer Portal session for the organization's
    /// billing party, returning its URL.
    /// </summary>
    Task<Result<string>> CreatePortalSessionAsync(
        Guid organizationId, CancellationToken cancellationToken = default);
}
