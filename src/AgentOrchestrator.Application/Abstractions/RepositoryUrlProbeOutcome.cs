namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Three-way result of checking a repository URL, so a provider failure is not mistaken for a
/// missing repository.
/// </summary>
public enum RepositoryUrlProbeOutcome
{
    /// <summary>Repository URL resource exists.</summary>
    Reachable,
    /// <summary>
    /// Definite non-resource outcome: a provider response from which the
    /// resource's absence is unambiguous.
    /// </summary>
    NotFound,
    /// <summary>
    /// Indeterminate: the provider could not answer a definite existence
    /// question. Caller policy decides whether to allow.
    /// </summary>
    Indeterminate,
}
