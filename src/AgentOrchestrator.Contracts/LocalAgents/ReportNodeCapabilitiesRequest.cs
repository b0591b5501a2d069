using System;
using System.Collections.Generic;

namespace AgentOrchestrator.Contracts.LocalAgents;

/// <summary>
/// Body the agent posts to report the capabilities of its node: the node name
/// and the keys of the agents it can run.
/// </summary>
/// <param name="AgentAuthKinds">
/// Per-agent auth kind reporting. Key = agent key, value = the auth kind.
/// Nullable so agents that do not report it can omit the field.
/// </param>
/// <param name="ResultProtocolVersion">
/// The result-protocol version the daemon understands, or null when not reported.
/// </param>
/// <param name="ActiveComplianceOverrides">
/// Compliance overrides active on the node, or null when not reported.
/// </param>
/// <param name="SessionOwnerEmail">
/// The owner of the signed-in session, or null when not reported.
/// </param>
/// <param name="AgentVersion">
/// The running daemon's own version, or null when not reported.
/// </param>
public sealed record ReportNodeCapabilitiesRequest(
    string NodeName,
    string[] AgentKeys,
    Dictionary<string, string>? AgentAuthKinds = null,
    int? ResultProtocolVersion = null,
    string[]? ActiveComplianceOverrides = null,
    string? SessionOwnerEmail = null,
    string? AgentVersion = null);
