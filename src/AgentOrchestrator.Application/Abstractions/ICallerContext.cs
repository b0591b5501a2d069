namespace AgentOrchestrator.Application.Abstractions;

public interface ICallerContext
{
    /// <summary>
    /// Authentication state of the current request caller.
    /// </summary>
    bool IsAuthenticated { get; }
    Guid? UserId { get; }

    /// <summary>Tenant server-to-server caller (organization-scoped API key); mutually exclusive with a user identity.</summary>
    Guid? OrganizationId { get; }

    /// <summary>
    /// Platform-wide authority, separate from organization roles and from the tenant
    /// OrganizationId.
    /// </summary>
    bool IsPlatformRoot { get; }
}
