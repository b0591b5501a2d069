namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Caller-scoped visibility of agent resources.
/// </summary>
public static class AgentResourceVisibility
{
    /// <summary>
    /// <c>ownerUserId == null</c> is visible to everyone. An owner-restricted row (<c>ownerUserId != null</c>) is
    /// visible only when <paramref name="includeOwnerRestricted"/> is <c>true</c> (admin callers) or <paramref name="visibleToUserId"/>
    /// equals <paramref name="ownerUserId"/>.
    /// </summary>
    /// <param name="ownerUserId">The resource's owner; <c>null</c> means unrestricted.</param>
    /// <param name="visibleToUserId">The calling user's id; <c>null</c> for service-account callers.</param>
    /// <param name="includeOwnerRestricted">
    /// <c>true</c> for admin/service callers, which see every resource;
    /// <c>false</c> for plain callers, which see owner-restricted rows only when their own
    /// <paramref name="visibleToUserId"/> matches the owner.
    /// </param>
    public static bool IsVisibleTo(Guid? ownerUserId, Guid? visibleToUserId, bool includeOwnerRestricted)
    {
        // Admin callers and unowned rows short-circuit; a null caller id never matches an owner.
        if (includeOwnerRestricted || ownerUserId is null)
        {
            return true;
        }

        return visibleToUserId is { } callerId && callerId == ownerUserId;
    }
}
