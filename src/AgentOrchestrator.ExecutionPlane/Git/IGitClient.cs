namespace AgentOrchestrator.ExecutionPlane.Git;

/// <summary>The Git operations a workspace needs: clone, resolve a revision, detach onto a commit, read HEAD.</summary>
public interface IGitClient
{
    Task CloneAsync(string cloneUrl, string destinationPath, CancellationToken cancellationToken = default);

    Task<string> ResolveRevisionAsync(string repositoryPath, string revision, CancellationToken cancellationToken = default);

    Task CheckoutCommitAsync(string repositoryPath, string commitSha, CancellationToken cancellationToken = default);

    Task<string> GetHeadCommitAsync(string repositoryPath, CancellationToken cancellationToken = default);
}
