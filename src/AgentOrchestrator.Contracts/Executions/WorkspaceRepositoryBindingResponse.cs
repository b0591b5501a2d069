/*
 * Repository binding with id, name, clone URL and default branch, plus the requested revision as a
 * kind and value string pair.
 */
namespace AgentOrchestrator.Contracts.Executions;

public sealed record WorkspaceRepositoryBindingResponse(
    Guid RepositoryId,
    string Name,
    string CloneUrl,
    string DefaultBranch,
    string RequestedRevisionKind,
    string RequestedRevisionValue);
