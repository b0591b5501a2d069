using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Hard block for overdue payment: a paid tier whose payment is overdue may start no new work.
/// The free tier has no payment to fall behind on.
/// </summary>
public sealed class PaymentComplianceService : IPaymentComplianceService
{
    public Result EnsureCurrent(OrganizationTier tier, DateTimeOffset? paymentOverdueSince)
    {
        if (tier != OrganizationTier.Free && paymentOverdueSince is { } overdueSince)
        {
            return Result.Failure(new DomainError(
                "payment_overdue",
                $"The organization's payment has been overdue since {overdueSince:O}; new work is blocked until it is settled."));
        }

        return Result.Success();
    }
}
