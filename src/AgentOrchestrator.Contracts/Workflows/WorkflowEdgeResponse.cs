/*
 * Record describing an edge; IsContinuation defaults to false, but MaxTraversals must be passed.
 */
namespace AgentOrchestrator.Contracts.Workflows;

public sealed record WorkflowEdgeResponse(
    Guid Id,
    Guid SourceStepId,
    string Outcome,
    Guid TargetStepId,
    int? MaxTraversals,
    bool IsContinuation = false);
