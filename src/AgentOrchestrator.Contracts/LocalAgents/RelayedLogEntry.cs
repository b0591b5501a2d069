/*
 * One relayed log line: a timestamp, a level string and message text.
 */
using System;

namespace AgentOrchestrator.Contracts.LocalAgents;

public sealed record RelayedLogEntry(
    DateTimeOffset Timestamp,
    string Level,
    string Message);
