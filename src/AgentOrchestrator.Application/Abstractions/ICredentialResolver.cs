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
/// Secret material reaches the agent only as environment variables. An unset Kind with no variables
/// is host ambient: the agent runs on the host's own credentials. Disposing the material drops the
/// variables it holds, so a key is kept no longer than its user needs it.
/// </summary>
public sealed record CredentialMaterial : IDisposable
{
    private readonly Dictionary<string, string> _environmentVariables = new(StringComparer.Ordinal);

    public CredentialKind Kind { get; init; }

    /// <summary>
    /// Never null. The given map is copied, so disposing clears only this material's own copy.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables
    {
        get => _environmentVariables;
        init => _environmentVariables = new Dictionary<string, string>(value, StringComparer.Ordinal);
    }

    /// <summary>No variables, so a CLI child inherits the parent environment.</summary>
    public static CredentialMaterial HostAmbient() => new();

    public static CredentialMaterial FromEnvironmentOverrides(
        CredentialKind kind,
        IReadOnlyDictionary<string, string> environmentVariables) =>
        new() { Kind = kind, EnvironmentVariables = environmentVariables };

    public void Dispose() => _environmentVariables.Clear();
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
