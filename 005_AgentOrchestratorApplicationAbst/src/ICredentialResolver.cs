using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface ICredentialResolver
{
    /// <summary>
    /// Returns the secret material needed to run an agent under this resource.
    /// </summary>
    Task<Result<CredentialMaterial>> ResolveAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Which of RawApiKey and OAuthToken is set depends on Kind; both are nullable, so callers must
/// check Kind before reading either.
/// </summary>
public sealed record CredentialMaterial
{
    public required CredentialKind Kind { get; init; }
    public string? RawApiKey { get; init; }

    /// <summary>
    /// Claude CLI OAuth token (subscription auth). Injected as
    /// CLAUDE_CODE_OAUTH_TOKEN using a clear environment block plus a
    /// filtered inherited environment — never the host's full one.
    /// </summary>
    public string? OAuthToken { get; init; }
}

public enum CredentialKind
{
    /// <summary>
    /// HostAmbient is the zero value: an unset Kind means the host's own credentials.
    /// </summary>
    HostAmbient = 0,
    ApiKey = 1,
    OAuthToken = 2,
}
