namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// Point-in-time facts about a child-workflow candidate for admission-time validation — the nested
/// mirror of <see cref="WorkflowStepAdmissionCheck"/>. The actual reads are deferred (RFC:55 §16)
/// together with nested execution; the shape of what admission checks (existence within this project's
/// org/project scope, non-archived parent at validation time — §11.10) is decided now so those reads wire
/// actual queries instead of redefining the semantics.
/// </summary>
public sealed record WorkflowNestedTargetSnapshot(
    Guid RevisionId,
    Guid WorkflowId,
    Guid ProjectId,
    bool IsWorkflowArchived,
    IReadOnlyCollection<Guid> ChildRevisionIds);
