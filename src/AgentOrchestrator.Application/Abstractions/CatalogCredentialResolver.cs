/*
 * Turns an agent resource id into credential material: it looks the resource up in the catalog,
 * then falls back to host-ambient credentials, refuses, or fetches the referenced secret from the
 * optional store. ExistsAsync follows the same decisions but only asks the store whether the
 * reference is there. Both report a missing resource, a missing store and store errors as Result
 * failures instead of throwing.
 */
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Resolves a resource's credential through its <see cref="AgentResource.CredentialReferenceId"/> in the
/// secret store. A Subscription resource without a reference runs on host-ambient credentials.
/// </summary>
public sealed class CatalogCredentialResolver : ICredentialResolver, ICredentialAvailabilityResolver
{
    private readonly IExecutionCoordinationCatalog _catalog;
    private readonly ISecretStore? _secretStore;

    /// <summary>
    /// The secret store is optional: most hosts register none, and then only references fail.
    /// </summary>
    public CatalogCredentialResolver(IExecutionCoordinationCatalog catalog, ISecretStore? secretStore = null)
    {
        // The catalog is required and the store is not: only the catalog is checked for null.
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _secretStore = secretStore;
    }

    public async Task<Result<CredentialMaterial>> ResolveAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default)
    {
        // A missing resource becomes a NotFound failure here, so nothing below handles null.
        var found = await FindResourceAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        if (found.IsFailure)
        {
            return Result.Failure<CredentialMaterial>(found.Error!);
        }

        var resource = found.Value!;
        // A whitespace-only reference counts as absent. The access mode then decides: Subscription
        // gets host-ambient material, and any other mode gets a validation failure that names the
        // mode.
        if (string.IsNullOrWhiteSpace(resource.CredentialReferenceId))
        {
            return resource.AccessMode == AgentAccessMode.Subscription
                ? Result.Success(CredentialMaterial.HostAmbient())
                : Result.Failure<CredentialMaterial>(DomainError.Validation(
                    $"Credential reference is required for AgentResource '{agentResourceId:D}' (AccessMode={resource.AccessMode})."));
        }

        // Checked only after the reference test, so a host with no store still serves Subscription
        // resources that carry no reference.
        if (_secretStore is null)
        {
            return Result.Failure<CredentialMaterial>(NoSecretStore(agentResourceId));
        }

        // The store's failure is returned as it is; on success the secret's kind and environment
        // variables pass through unchanged into the material.
        var secret = await _secretStore.ResolveAsync(resource.CredentialReferenceId, cancellationToken).ConfigureAwait(false);
        return secret.IsFailure
            ? Result.Failure<CredentialMaterial>(secret.Error!)
            : Result.Success(CredentialMaterial.FromEnvironmentOverrides(secret.Value!.Kind, secret.Value.EnvironmentVariables));
    }

    /// <summary>
    /// Same lookup as <see cref="ResolveAsync"/>, ending in an existence check, so the secret is never
    /// materialized. Host-ambient credentials always exist; a non-Subscription resource without a
    /// reference has none.
    /// </summary>
    public async Task<Result<bool>> ExistsAsync(
        Guid agentResourceId,
        CancellationToken cancellationToken = default)
    {
        var found = await FindResourceAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        if (found.IsFailure)
        {
            return Result.Failure<bool>(found.Error!);
        }

        var resource = found.Value!;
        if (string.IsNullOrWhiteSpace(resource.CredentialReferenceId))
        {
            // With no reference, the answer is true for Subscription and false for any other mode,
            // both as success, matching which cases ResolveAsync would serve.
            return Result.Success(resource.AccessMode == AgentAccessMode.Subscription);
        }

        // A referenced secret with no store configured is an Unavailable failure, not false, so a
        // caller can tell configuration apart from absence.
        return _secretStore is null
            ? Result.Failure<bool>(NoSecretStore(agentResourceId))
            : await _secretStore.ExistsAsync(resource.CredentialReferenceId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Result<AgentResource>> FindResourceAsync(Guid agentResourceId, CancellationToken cancellationToken)
    {
        // Cancellation is checked before the catalog call, so a cancelled token throws
        // OperationCanceledException whatever the catalog does with it.
        cancellationToken.ThrowIfCancellationRequested();
        AgentResource? resource = await _catalog.GetAgentResourceAsync(agentResourceId, cancellationToken).ConfigureAwait(false);
        return resource is null
            ? Result.Failure<AgentResource>(DomainError.NotFound("AgentResource", agentResourceId))
            : Result.Success(resource);
    }

    /// <summary>
    /// One message shared by both public methods, so a missing store reads the same from either
    /// path.
    /// </summary>
    private static DomainError NoSecretStore(Guid agentResourceId) =>
        DomainError.Unavailable($"No secret store is configured to resolve the credential of AgentResource '{agentResourceId:D}'.");
}
