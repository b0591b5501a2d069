namespace AgentOrchestrator.Contracts.Executions;

/// <summary>
/// Snapshot of task, agent and workspace context taken at claim time. Parameters from AgentModel on
/// default to null, so callers can leave out workflow step, inbound context and resume details when
/// they do not apply. AgentCredentialReferenceId names the resource's key in the agent's local secret store.
/// </summary>
public sealed record ExecutionCoordinationSnapshotResponse(
    Guid OrganizationId,
    Guid ProjectId,
    Guid WorkspaceId,
    string TaskTitle,
    string? TaskDescription,
    Guid AgentId,
    string AgentKey,
    string AgentAccessMode,
    IReadOnlyList<Guid> TaskRepositoryIds,
    IReadOnlyList<WorkspaceRepositoryBindingResponse> Repositories,
    string? AgentModel = null,
    string? AgentExecutionMode = null,
    string? AgentReasoningEffort = null,
    Guid? WorkflowStepRunId = null,
    WorkflowStepContextResponse? InboundContext = null,
    string? RootInput = null,
    string? ResumeFromSessionId = null,
    string? ResumeFromAgentKey = null,
    string? AgentCredentialReferenceId = null);
