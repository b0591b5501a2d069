namespace AgentOrchestrator.Application.Abstractions;

public interface IRepositoryUrlProbe
{
    /// <summary>
    /// Checks a clone URL before a repository is registered.
    /// </summary>
    Task<RepositoryUrlProbeResult> ProbeAsync(
        string cloneUrl,
        CancellationToken cancellationToken = default);
}
