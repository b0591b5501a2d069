using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Application.Abstractions;

public sealed class SeatQuantityReconciliationOptions : IPollingOptions
{
    public const string SectionName = "Billing:SeatReconciliation";

    // Default `true` deliberately: silent drift between the subscription's Stripe seat
    // quantity and the real seat count is strictly worse than running the reconciliation job
    // once a day. Self-hosters can opt out globally via configuration.
    public bool Enabled { get; set; } = true;

    public TimeSpan Interval { get; set; } = TimeSpan.FromDays(1);

    // `Interval` must be strictly positive.
    public void Validate() => OptionsValidation.RequirePositive(Interval, nameof(Interval));
}
