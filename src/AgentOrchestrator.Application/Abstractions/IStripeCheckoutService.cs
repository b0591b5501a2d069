using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Organizations;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Billing upgrades go through Stripe Checkout; the organization is identified by id and the tier
/// change is applied outside this call.
/// </summary>
public interface IStripeCheckoutService
{
    /// <summary>
    /// Creates an upgrade Checkout Session for the organization to the target tier,
    /// returning the Stripe-hosted URL.
    /// </summary>
    Task<Result<string>> CreateUpgradeCheckoutSessionAsync(
        Guid organizationId, OrganizationTier targetTier,
        CancellationToken cancellationToken = default);
}
