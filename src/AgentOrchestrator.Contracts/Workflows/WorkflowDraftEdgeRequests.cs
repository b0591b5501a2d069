/*
 * Two edge request records: creation names source, outcome and target, while replacement names
 * only the target.
 */
namespace AgentOrchestrator.Contracts.Workflows;

/// <summary>
/// MaxTraversals defaults to null and IsContinuation to false, so callers may omit both.
/// </summary>
public sealed record CreateWorkflowDraftEdgeRequest(
    int ExpectedDraftVersion,
    Guid SourceStepId,
    string Outcome,
    Guid TargetStepId,
    int? MaxTraversals = null,
    bool IsContinuation = false);

public sealed record ReplaceWorkflowDraftEdgeRequest(
    int ExpectedDraftVersion,
    Guid TargetStepId,
    int? MaxTraversals = null,
    bool IsContinuation = false);
