/*
 * Record bundling a node name, its relayed log entries and dropped count.
 */
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.LocalAgents;

public sealed record RelayLogEntriesRequest(
    string NodeName,
    IReadOnlyList<RelayedLogEntry> Entries,
    long DroppedEntryCount);
