using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Executions;

/// <summary>
/// The revision a workspace asks for in one repository: a branch name or a commit.
/// </summary>
public sealed record RepositoryRevision(RepositoryRevisionKind Kind, string Value)
{
    public static Result<RepositoryRevision> Branch(string branchName) =>
        string.IsNullOrWhiteSpace(branchName)
            ? Result.Failure<RepositoryRevision>(DomainError.Validation("Branch name is required."))
            : Result.Success(new RepositoryRevision(RepositoryRevisionKind.Branch, branchName.Trim()));
}
