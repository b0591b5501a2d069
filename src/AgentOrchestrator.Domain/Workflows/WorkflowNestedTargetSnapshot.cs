namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// Point-in-time facts about a child-workflow candidate for admission-time validation — the nested
/// mirror of <see cref="WorkflowStepAdmissionCheck"/>. The actual reads are RFC:55 §16 P5, deferred
/// together with nested execution; the shape of what admission checks (existence within this project's
/// org/project scope, non-archived parent at validation time — §11.10) is decided now so P5 wires
/// actual queries instead of redefining the semantics.
/// </summary>
public sealed record WorkflowNestedTargetSnapshot(
    Guid RevisionId,
    Guid WorkflowId,
    Guid ProjectId,
    bool IsWorkflowArchived,
    IReadOnlyCollection<Guid> ChildRevisionIds);
