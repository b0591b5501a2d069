/*
 * Synchronously checks payment standing from the tier and from when payment became overdue, if it
 * ever did.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Organizations;

namespace AgentOrchestrator.Application.Abstractions;

public interface IPaymentComplianceService
{
    Result EnsureCurrent(
        OrganizationTier tier,
        DateTimeOffset? paymentOverdueSince);
}
