/*
 * Immutable record pairing a health status string with a DateTimeOffset timestamp.
 */
using System;

namespace AgentOrchestrator.Contracts.Health;

public sealed record HealthResponse(string Status, DateTimeOffset TimestampUtc);
