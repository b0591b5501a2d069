namespace AgentOrchestrator.Domain.Common;

/// <summary>
/// Base of every entity: an id and a creation time that hold from construction, before any
/// persistence, so ids can be read and mapped right after an object is built.
/// </summary>
public abstract class Entity
{
    protected Entity()
    {
    }

    public Guid Id { get; protected set; } = Guid.NewGuid();

    public DateTimeOffset CreatedAt { get; protected set; } = DateTimeOffset.UtcNow;
}
