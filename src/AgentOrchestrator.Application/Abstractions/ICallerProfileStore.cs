namespace AgentOrchestrator.Application.Abstractions;

public interface ICallerProfileStore
{
    /// <summary>Never throws; returns a profile with null fields when the id is unknown.</summary>
    Task<CallerProfile> GetProfileAsync(Guid userId, CancellationToken cancellationToken = default);
}
