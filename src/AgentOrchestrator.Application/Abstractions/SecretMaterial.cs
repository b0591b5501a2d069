/*
 * Pairs a credential kind with a name-to-value map of environment variables.
 */
namespace AgentOrchestrator.Application.Abstractions;

public sealed record SecretMaterial(
    CredentialKind Kind,
    IReadOnlyDictionary<string, string> EnvironmentVariables);
