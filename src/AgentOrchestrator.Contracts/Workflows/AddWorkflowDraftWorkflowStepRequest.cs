/*
 * Record of inputs for adding a draft step; every field but the version is nullable.
 */
namespace AgentOrchestrator.Contracts.Workflows;

public sealed record AddWorkflowDraftWorkflowStepRequest(
    int ExpectedDraftVersion,
    bool? IsEntry,
    string? Title,
    Guid? ChildWorkflowRevisionId);
