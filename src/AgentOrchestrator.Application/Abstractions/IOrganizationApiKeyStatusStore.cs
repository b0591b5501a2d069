namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Reads the latest self-client API-key poll time for a tenant, used by the
/// location payload and the settings card to reassure operators that their
/// token is in active use. Store implementations must not throw for an unknown
/// organization; they return null.
/// </summary>
public interface IOrganizationApiKeyStatusStore
{
    /// <summary>
    /// Null means the key has never been polled, or the organization is unknown.
    /// </summary>
    Task<DateTimeOffset?> GetLastPolledAtAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
