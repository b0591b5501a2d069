using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Application.Abstractions;

public interface IExecutionNodeProvisioningService
{
    /// <summary>
    /// Heartbeat upsert of a node; the outcome tells registration, refresh, no-op, and the two
    /// rejection cases apart.
    /// </summary>
    Task<ExecutionNodeTouchOutcome> TouchAsync(
        Guid organizationId,
        Guid nodeId,
        string nodeName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Explicit capability declaration. The CLI declares this once at startup
    /// (before its first heartbeat) via POST /v1/execution-nodes/heartbeat/capabilities;
    /// the server records the keys in a DB-backed store and merges them into
    /// the cached snapshot on every subsequent Online heartbeat — never
    /// clobbered, never lifted from the Execution payload. Enforcement
    /// rejects ClaimBatch claims whose agent key lacks both the entitlement
    /// flag and the capability declaration.
    /// </summary>
    Task<Result<ExecutionNodeTouchOutcome>> ReportCapabilitiesAsync(
        Guid organizationId,
        Guid nodeId,
        string nodeName,
        IReadOnlyList<string> agentKeys,
        IReadOnlyDictionary<string, string>? agentAuthKinds = null,
        int? resultProtocolVersion = null,
        IReadOnlyList<string>? complianceOverrides = null,
        string? sessionOwnerEmail = null,
        string? agentVersion = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Registered is the zero value, so an unset outcome reads as Registered.
/// </summary>
public enum ExecutionNodeTouchOutcome
{
    Registered = 0,
    Refreshed = 1,
    Unchanged = 2,
    /// <summary>
    /// RejectedForeignNode and RejectedNodeLimit are refusals; callers must not treat them as a
    /// live node.
    /// </summary>
    RejectedForeignNode = 3,
    RejectedNodeLimit = 4,
}
