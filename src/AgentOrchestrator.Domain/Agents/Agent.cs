using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Agents;

/// <summary>
/// A coding agent an organization's resources run. Built-in rows take their id and seeding time
/// from <see cref="BuiltInAgentCatalog"/>; key, name, family and description are owned by the
/// catalogue.
/// </summary>
public sealed class Agent : Entity
{
    public Agent(Guid id, DateTimeOffset createdAt)
    {
        if (id == Guid.Empty) throw new ArgumentException("Agent id is required.", nameof(id));

        Id = id;
        CreatedAt = createdAt;
    }
}
