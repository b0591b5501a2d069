using System.Threading;
using System.Threading.Tasks;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Keeps the organization's Stripe subscription seat quantity aligned with
/// the seat count it owes.
/// </summary>
public interface IStripeSeatSynchronizer
{
    /// <summary>
    /// Takes the absolute seat count rather than a delta, so a repeated call with the same count
    /// should leave the subscription unchanged.
    /// </summary>
    Task SynchronizeAsync(
        string subscriptionId, int seatCount, CancellationToken cancellationToken = default);
}
