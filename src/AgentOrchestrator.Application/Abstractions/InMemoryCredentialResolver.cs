/*
 * Resolves credential material for an agent resource in two tiers: entries registered directly
 * against the resource id are tried first, and only when none exists, and a catalog was supplied,
 * is the resource looked up so its credential reference id can select an entry registered by
 * reference. Registration copies the caller's environment variables into an ordinal-keyed
 * dictionary held by a private entry, which turns them into material on each resolution. Both maps
 * are concurrent dictionaries, so registration and resolution may run on different threads.
 */
using System.Collections.Concurrent;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Deterministic in-memory credential resolver for tests and host adapters. Credentials are routed by
/// <see cref="Guid">AgentResource identity</see>; references mirror
/// <see cref="AgentResource.CredentialReferenceId"/> when the resource carries one.
/// </summary>
public sealed class InMemoryCredentialResolver : ICredentialResolver
{
    private readonly IExecutionCoordinationCatalog? _catalog;
    /// <summary>
    /// Last registration wins per resource id; an entry here shadows any reference the catalog's
    /// resource carries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, StoredEntry> _byResourceId = new();
    /// <summary>
    /// Keys are stored trimmed and compared case-sensitively, so "Key" and "key" are distinct
    /// references.
    /// </summary>
    private readonly ConcurrentDictionary<string, StoredEntry> _byReferenceId = new(comparer: StringComparer.Ordinal);

    /// <summary>
    /// Creates a resolver. When <paramref name="catalog"/> is supplied, lookups also consult
    /// registered <see cref="AgentResource.CredentialReferenceId"/> values.
    /// </summary>
    public InMemoryCredentialResolver(IExecutionCoordinationCatalog? catalog = null)
    {
        // With a null catalog, any resource without a direct registration resolves to a Credential
        // NotFound failure.
        _catalog = catalog;
    }

    /// <summary>Registers credential material for a concrete <see cref="AgentResource"/> identity.</summary>
    public void RegisterForResource(Guid agentResourceId, CredentialKind kind, IReadOnlyDictionary<string, string>? environmentVariables = null)
    {
        if (agentResourceId == Guid.Empty)
        {
            throw new ArgumentException("AgentResourceId is required.", nameof(agentResourceId));
        }

        // Re-registering replaces the earlier entry, and the copy means later edits to the
        // caller's dictionary do not change stored material.
        _byResourceId[agentResourceId] = new StoredEntry(kind, CloneEnv(environmentVariables));
    }

    /// <summary>Registers credential material addressable by a credential reference id.</summary>
    public void RegisterReference(string credentialReferenceId, CredentialKind kind, IReadOnlyDictionary<string, string>? environmentVariables = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialReferenceId);
        // Whitespace-only ids throw above; surrounding spaces are dropped, so " ref " and "ref"
        // address the same entry.
        _byReferenceId[credentialReferenceId.Trim()] = new StoredEntry(kind, CloneEnv(environmentVariables));
    }

    /// <inheritdoc />
    public Task<Result<CredentialMaterial>> ResolveAsync(Guid agentResourceId, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before any lookup, even when a direct entry would answer
        // synchronously.
        cancellationToken.ThrowIfCancellationRequested();

        if (agentResourceId == Guid.Empty)
        {
            return Task.FromResult(Result.Failure<CredentialMaterial>(DomainError.Validation("AgentResourceId is required for credential resolution.")));
        }

        if (_byResourceId.TryGetValue(agentResourceId, out StoredEntry? direct))
        {
            // A direct hit returns a completed task without consulting the catalog.
            return Task.FromResult(Result.Success(direct.CreateMaterial()));
        }

        return ResolveViaCatalogAsync(agentResourceId, cancellationToken);
    }

    private async Task<Result<CredentialMaterial>> ResolveViaCatalogAsync(Guid agentResourceId, CancellationToken cancellationToken)
    {
        if (_catalog is null)
        {
            // The NotFound failure names the credential by resource id because no reference is
            // known on this path.
            return Result.Failure<CredentialMaterial>(DomainError.NotFound("Credential", agentResourceId));
        }

        AgentResource? resource = await _catalog.GetAgentResourceAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        if (resource is null)
        {
            // A catalog that does not know the resource yields an AgentResource NotFound, distinct
            // from a missing credential.
            return Result.Failure<CredentialMaterial>(DomainError.NotFound("AgentResource", agentResourceId));
        }

        if (string.IsNullOrWhiteSpace(resource.CredentialReferenceId))
        {
            // A Subscription resource without a reference falls back to host-ambient credentials; every
            // other access mode needs a reference.
            if (resource.AccessMode == AgentAccessMode.Subscription)
            {
                return Result.Success(CredentialMaterial.HostAmbient());
            }

            return Result.Failure<CredentialMaterial>(DomainError.Validation(
                $"Credential reference is required for AgentResource '{agentResourceId:D}' (AccessMode={resource.AccessMode})."));
        }

        // The lookup uses the resource's reference exactly as stored, with no trimming.
        if (!_byReferenceId.TryGetValue(resource.CredentialReferenceId, out StoredEntry? byReference))
        {
            return Result.Failure<CredentialMaterial>(DomainError.NotFound("Credential", resource.CredentialReferenceId));
        }

        return Result.Success(byReference.CreateMaterial());
    }

    /// <summary>
    /// A null source yields an empty dictionary, so every stored entry holds a non-null map.
    /// </summary>
    private static Dictionary<string, string> CloneEnv(IReadOnlyDictionary<string, string>? source)
    {
        var clone = new Dictionary<string, string>(StringComparer.Ordinal);
        if (source is null)
        {
            return clone;
        }

        foreach ((string key, string value) in source)
        {
            clone[key] = value;
        }

        return clone;
    }

    private sealed class StoredEntry
    {
        private readonly CredentialKind _kind;
        private readonly Dictionary<string, string> _env;

        public StoredEntry(CredentialKind kind, Dictionary<string, string> environmentVariables)
        {
            _kind = kind;
            _env = environmentVariables;
        }

        /// <summary>
        /// Material is rebuilt from the same kind and map on every call, so two resolutions of one
        /// entry carry identical variables.
        /// </summary>
        public CredentialMaterial CreateMaterial() => CredentialMaterial.FromEnvironmentOverrides(_kind, _env);
    }
}
