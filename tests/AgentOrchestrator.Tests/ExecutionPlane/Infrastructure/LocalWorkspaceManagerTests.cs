using System.Diagnostics;
using AgentOrchestrator.ExecutionPlane.Coordination;
using AgentOrchestrator.ExecutionPlane.Environments;
using AgentOrchestrator.ExecutionPlane.Git;
using AgentOrchestrator.ExecutionPlane.Processes;
using AgentOrchestrator.ExecutionPlane.Workspaces;

namespace AgentOrchestrator.Tests.ExecutionPlane.Infrastructure;

/// <summary>Real git on a repository in a temp folder: main c1 → c3, feature c1 → c2.</summary>
public sealed class LocalWorkspaceManagerTests : IDisposable
{
    private readonly string _origin = Directory.CreateTempSubdirectory("ao-origin-").FullName;
    private readonly CliGitClient _git = new(new LocalProcessExecutor());
    private readonly LocalWorkspaceManager _manager;
    private readonly string _c1, _c2, _c3;

    public LocalWorkspaceManagerTests()
    {
        _manager = new LocalWorkspaceManager(new LocalExecutionEnvironment(), _git, new LocalWorkspaceOptions());
        Git("init", "-q", "-b", "main");
        _c1 = Commit("one");
        Git("checkout", "-q", "-b", "feature");
        _c2 = Commit("two");
        Git("checkout", "-q", "main");
        _c3 = Commit("three");
    }

    public void Dispose() => Directory.Delete(_origin, recursive: true);

    [Fact]
    public async Task Materializes_each_repository_at_its_revision_and_cleanup_removes_the_folder()
    {
        var request = new WorkspaceMaterializationRequest(Guid.NewGuid(), Guid.NewGuid(),
        [
            Binding("app", revision: null),
            Binding("app feature", "feature"),
            Binding("pinned", _c1),
        ]);

        var workspace = await _manager.MaterializeAsync(request);

        Assert.Equal(Path.Combine(Path.GetTempPath(), "agent-orchestrator", "workspaces", request.ExecutionId.ToString("N")), workspace.RootPath);
        string[] expected = [_c3, _c2, _c1];
        string[] content = ["three", "two", "one"];
        for (var i = 0; i < 3; i++)
        {
            var id = request.Repositories[i].RepositoryId;
            var path = workspace.RepositoryLocations[id];
            Assert.Equal(expected[i], workspace.ResolvedCommitShas[id]);
            Assert.Equal(expected[i], await _git.GetHeadCommitAsync(path));
            Assert.Equal(content[i], File.ReadAllText(Path.Combine(path, "file.txt")));
            Assert.StartsWith(workspace.RootPath + Path.DirectorySeparatorChar, path);
        }

        await _manager.CleanupAsync(new PhysicalWorkspaceHandle(workspace.WorkspaceId, workspace.ExecutionId, workspace.RootPath));
        Assert.False(Directory.Exists(workspace.RootPath));
    }

    [Fact]
    public async Task An_unresolvable_revision_fails_and_leaves_no_folder_behind()
    {
        var executionId = Guid.NewGuid();
        var request = new WorkspaceMaterializationRequest(executionId, Guid.NewGuid(), [Binding("app", "no-such-branch")]);

        var error = await Assert.ThrowsAsync<GitClientException>(() => _manager.MaterializeAsync(request));

        Assert.Equal("resolve-revision", error.Operation);
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "agent-orchestrator", "workspaces", executionId.ToString("N"))));
    }

    [Theory]
    [InlineData("https://user:secret@example.com/repo.git")]
    [InlineData("git@example.com:org/repo.git")]
    [InlineData("ssh://example.com/repo.git")]
    [InlineData("relative/repo")]
    public async Task Clone_refuses_credentials_in_urls_ssh_and_relative_paths(string url)
    {
        var destination = Path.Combine(_origin, "clone-target", "repo");

        await Assert.ThrowsAsync<GitClientException>(() => _git.CloneAsync(url, destination));
        Assert.False(Directory.Exists(Path.GetDirectoryName(destination)));
    }

    private WorkspaceRepositoryBinding Binding(string name, string? revision) =>
        new(Guid.NewGuid(), name, _origin, string.Empty, "main", RequestedRevisionValue: revision);

    private string Commit(string content)
    {
        File.WriteAllText(Path.Combine(_origin, "file.txt"), content);
        Git("add", "file.txt");
        Git("-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "-m", content);
        return Git("rev-parse", "HEAD");
    }

    private string Git(params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = _origin, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        return output.Trim();
    }
}
