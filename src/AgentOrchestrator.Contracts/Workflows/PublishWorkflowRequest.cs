/*
 * Single-value record carrying the draft version given when publishing a workflow.
 */
namespace AgentOrchestrator.Contracts.Workflows;

public sealed record PublishWorkflowRequest(int ExpectedDraftVersion);
