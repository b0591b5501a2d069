/*
 * Immutable artifact record pairing a URL string with a Sha256 string.
 */
namespace AgentOrchestrator.Contracts.LocalAgents;

public sealed record ReleaseManifestArtifact(string Url, string Sha256);
