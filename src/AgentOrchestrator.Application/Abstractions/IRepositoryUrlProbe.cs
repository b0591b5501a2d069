/*
 * Declares an asynchronous check of whether a clone url can be reached, answered as an outcome
 * plus a short reason. The Reachable and NotFound factories supply fixed reason text, while the
 * null probe skips checking entirely.
 */
namespace AgentOrchestrator.Application.Abstractions;

public interface IRepositoryUrlProbe
{
    Task<RepositoryUrlProbeResult> ProbeAsync(
        string cloneUrl,
        CancellationToken cancellationToken = default);
}

public sealed record RepositoryUrlProbeResult(RepositoryUrlProbeOutcome Outcome, string Reason)
{
    public static RepositoryUrlProbeResult Reachable() =>
        new(RepositoryUrlProbeOutcome.Reachable, "reachable");

    public static RepositoryUrlProbeResult NotFound() =>
        new(RepositoryUrlProbeOutcome.NotFound, "not found");

    /// <summary>
    /// This is the only factory that takes a caller-supplied reason, so it can explain why no
    /// definite answer was reached.
    /// </summary>
    public static RepositoryUrlProbeResult Indeterminate(string reason) =>
        new(RepositoryUrlProbeOutcome.Indeterminate, reason);
}

/// <summary>
/// Never contacts the repository and ignores the url, so callers always get
/// Indeterminate.
/// </summary>
public sealed class NullRepositoryUrlProbe : IRepositoryUrlProbe
{
    public Task<RepositoryUrlProbeResult> ProbeAsync(string cloneUrl, CancellationToken cancellationToken = default) =>
        Task.FromResult(RepositoryUrlProbeResult.Indeterminate("probing disabled"));
}
