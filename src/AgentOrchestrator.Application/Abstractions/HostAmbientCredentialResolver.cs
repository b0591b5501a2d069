using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Resolver of last resort: every resource runs on the host's own credentials.
/// </summary>
public sealed class HostAmbientCredentialResolver : ICredentialResolver
{
    public static HostAmbientCredentialResolver Instance { get; } = new();

    private HostAmbientCredentialResolver()
    {
    }

    public Task<Result<CredentialMaterial>> ResolveAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Success(CredentialMaterial.HostAmbient()));
}
