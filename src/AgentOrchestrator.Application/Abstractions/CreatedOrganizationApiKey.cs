/*
 * Holds a newly created organization API key. Id and OrganizationId serialize to JSON, while the
 * raw key stays readable in code but is kept out of output.
 */
using System.Text.Json.Serialization;

namespace AgentOrchestrator.Application.Abstractions;

public sealed class CreatedOrganizationApiKey
{
    public CreatedOrganizationApiKey(Guid id, Guid organizationId, string rawKey)
    {
        Id = id;
        OrganizationId = organizationId;
        RawKey = rawKey;
    }

    public Guid Id { get; }
    public Guid OrganizationId { get; }
    /// <summary>
    /// Excluded from JSON serialization; ToString also masks it.
    /// </summary>
    [JsonIgnore]
    public string RawKey { get; }

    public override string ToString() => $"{nameof(CreatedOrganizationApiKey)} {{ Id = {Id}, OrganizationId = {OrganizationId}, RawKey = [REDACTED] }}";
}
