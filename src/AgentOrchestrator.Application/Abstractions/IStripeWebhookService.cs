using AgentOrchestrator.Domain.Common;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// The payload must be the exact raw request body, because the signature is computed over those
/// bytes and re-serialized JSON would fail verification.
/// </summary>
public interface IStripeWebhookService
{
    /// <summary>
    /// Verifies the Stripe signature over the raw request payload and applies
    /// the supported lifecycle events.
    /// </summary>
    Task<Result> HandleEventAsync(
        string payload, string signatureHeader,
        CancellationToken cancellationToken = default);
}
