namespace AgentOrchestrator.Application.Abstractions;

public interface IOrganizationApiKeyAuthenticator
{
    /// <summary>Resolves an aoak_ key to its organization; null for unknown, revoked, or non-key input.</summary>
    Task<Guid?> AuthenticateAsync(string rawKey, CancellationToken cancellationToken = default);
}
