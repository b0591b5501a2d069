namespace AgentOrchestrator.Application.Abstractions;

/// <summary>
/// Messages used when a credential could not be resolved and the resolver gave no error of its own.
/// </summary>
public static class CredentialResolutionErrors
{
    public const string AgentResourceNotFound = "The agent resource was not found, so no credential could be resolved.";
}
