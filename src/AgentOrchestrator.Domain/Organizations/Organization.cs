using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Organizations;

public sealed class Organization : Entity
{
    private Organization()
    {
    }

    public OrganizationTier Tier { get; private set; }

    /// <summary>
    /// When the paid tier's payment fell overdue; null while payments are current.
    /// </summary>
    public DateTimeOffset? PaymentOverdueSince { get; private set; }

    public static Organization Create(OrganizationTier tier, DateTimeOffset? paymentOverdueSince = null)
    {
        if (!Enum.IsDefined(tier)) throw new ArgumentException("Tier is not a defined tier.", nameof(tier));

        return new Organization { Tier = tier, PaymentOverdueSince = paymentOverdueSince };
    }
}
