/*
 * Says whether a repository revision names a branch or a commit.
 */
namespace AgentOrchestrator.Domain.Executions;

public enum RepositoryRevisionKind
{
    Branch = 0,
    Commit = 1,
}
