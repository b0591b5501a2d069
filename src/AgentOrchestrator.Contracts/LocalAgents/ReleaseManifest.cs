/*
 * Release record holding a version, publish time and string-keyed artifact dictionary.
 */
using System;
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.LocalAgents;

public sealed record ReleaseManifest(string Version, DateTimeOffset PublishedAt, IReadOnlyDictionary<string, ReleaseManifestArtifact> Artifacts);
