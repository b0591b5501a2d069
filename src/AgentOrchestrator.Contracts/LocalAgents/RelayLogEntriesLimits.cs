/*
 * Shared constants capping relay log batches at 200 entries and each message length at 4,000.
 */
using System.ComponentModel.DataAnnotations;

namespace AgentOrchestrator.Contracts.LocalAgents;

public static class RelayLogEntriesLimits
{
    public const int MaxEntriesPerBatch = 200;
    public const int MaxMessageLength = 4_000;
}
