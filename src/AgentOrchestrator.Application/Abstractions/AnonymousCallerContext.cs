/*
 * Represents an unauthenticated caller as one shared instance that reports no user, no
 * organization and no platform-root rights.
 */
namespace AgentOrchestrator.Application.Abstractions;

public sealed class AnonymousCallerContext : ICallerContext
{
    public static readonly AnonymousCallerContext Instance = new();

    private AnonymousCallerContext()
    {
    }

    public bool IsAuthenticated => false;

    public Guid? UserId => null;

    public Guid? OrganizationId => null;

    public bool IsPlatformRoot => false;
}
