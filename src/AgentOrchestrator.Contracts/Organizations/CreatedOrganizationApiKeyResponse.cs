/*
 * Immutable record pairing a created API key's identifier with its key string.
 */
namespace AgentOrchestrator.Contracts.Organizations;

public sealed record CreatedOrganizationApiKeyResponse(
    Guid ApiKeyId,
    string ApiKey);
