using System.Diagnostics;
using AgentOrchestrator.Application;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.ExecutionPlane;
using AgentOrchestrator.ExecutionPlane.Agents;
using AgentOrchestrator.ExecutionPlane.Coordination;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.Tests.ExecutionPlane.Coordination;

/// <summary>
/// The coordinator as the program registers it (AddApplication + AddExecutionPlane), with in-memory stores
/// for the ports a host hands in, a real local git repository and a scripted agent.
/// </summary>
public sealed class ExecutionCoordinatorTests : IDisposable
{
    private readonly string _origin = Directory.CreateTempSubdirectory("ao-coord-origin-").FullName;
    private readonly string _head;
    private readonly Store _store = new();
    private readonly Execution _execution;

    public ExecutionCoordinatorTests()
    {
        Git("init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(_origin, "file.txt"), "hello");
        Git("add", ".");
        Git("-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "-m", "one");
        _head = Git("rev-parse", "HEAD");

        var agent = new Agent(BuiltInAgentCatalog.ClaudeCode.Id, BuiltInAgentCatalog.SeededAt);
        var project = Project.Register(Guid.NewGuid(), Guid.NewGuid());
        var resource = AgentResource.Create(project.OrganizationId, agent.Id, "Claude Code", AgentAccessMode.Subscription);
        var repository = Repository.Register(Guid.NewGuid(), "app", _origin, "main");
        var task = DevelopmentTask.Create(project.Id, [agent.Id], "Fix the bug", "Details", [repository.Id], null);
        _execution = Execution.Register(Guid.NewGuid(), task.Id, resource.Id);
        var workspace = Workspace.Create(_execution.Id);
        workspace.AddRepository(repository.Id, new RepositoryRevision(RepositoryRevisionKind.Branch, "main"));
        _execution.AssignWorkspace(workspace);
        (_store.Agent, _store.Project, _store.Resource, _store.Repository, _store.DevTask) = (agent, project, resource, repository, task);
        _store.AddAsync(_execution);
    }

    public void Dispose() => Directory.Delete(_origin, recursive: true);

    [Fact]
    public async Task A_succeeding_agent_runs_on_the_checked_out_workspace_and_everything_is_recorded_and_released()
    {
        string? root = null, content = null, description = null;
        var (coordinator, services) = Build((context, _, _) =>
        {
            root = context.Workspace.RootPath;
            content = File.ReadAllText(Path.Combine(root, "app", "file.txt"));
            description = context.Task.Description;
            return Task.FromResult(AgentResult.Success("Done: https://github.com/o/r/pull/7", new AgentResultArtifacts("https://github.com/o/r/pull/7")));
        });

        var result = await coordinator.CoordinateAsync(new ExecutionCoordinationRequest(_execution.Id));

        Assert.True(result.IsSuccess);
        Assert.Equal(AgentCompletionStatus.Succeeded, result.Value!.Status);
        Assert.Equal("hello", content);
        Assert.Contains("- app/ (branch main)", description);
        Assert.False(Directory.Exists(root));
        Assert.Equal(ExecutionStatus.Succeeded, _execution.Status);
        Assert.Equal("https://github.com/o/r/pull/7", _execution.ResultSnapshot?.Artifacts?.PullRequestUrl);
        Assert.Equal(WorkspaceStatus.Disposed, _execution.Workspace!.Status);
        Assert.Equal(_head, _execution.Workspace.Repositories[0].ResolvedCommitSha);
        Assert.Equal([ExecutionStatus.Pending, ExecutionStatus.Preparing, ExecutionStatus.Running, ExecutionStatus.Succeeded], _store.Saved.Distinct());
        ExecutionEventType[] expected =
        [
            ExecutionEventType.ResourceAllocated, ExecutionEventType.AgentSessionStarted, ExecutionEventType.AgentSessionCompleted,
            ExecutionEventType.ExecutionCompleted, ExecutionEventType.WorkspaceDisposed, ExecutionEventType.ResourceReleased,
        ];
        Assert.Equal(expected, _store.Events.Select(e => e.Type).Where(expected.Contains));
        Assert.Null(await services.GetRequiredService<IResourceAllocationStore>().FindActiveByExecutionAsync(_execution.Id));
    }

    [Theory]
    [InlineData("fails", ExecutionStatus.Failed, ExecutionEventType.ExecutionFailed, "boom")]
    [InlineData("overruns", ExecutionStatus.TimedOut, ExecutionEventType.ExecutionTimedOut, "exceeded its configured deadline")]
    [InlineData("loses its lease", ExecutionStatus.Failed, ExecutionEventType.ResourceLeaseLost, "Resource lease lost (not_active)")]
    public async Task An_agent_that_does_not_succeed_ends_the_execution_accordingly(
        string scenario, ExecutionStatus status, ExecutionEventType expectedEvent, string reason)
    {
        string? root = null;
        var (coordinator, services) = Build(async (context, services, cancellationToken) =>
        {
            root = context.Workspace.RootPath;
            if (scenario == "fails")
            {
                return AgentResult.Failure("boom");
            }

            if (scenario == "loses its lease")
            {
                var store = services.GetRequiredService<IResourceAllocationStore>();
                var allocation = (await store.FindActiveByExecutionAsync(context.ExecutionId, cancellationToken))!;
                await store.ReleaseAsync(allocation.Id, allocation.LeaseToken, cancellationToken);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                return AgentResult.Success();
            }
            catch (OperationCanceledException)
            {
                return AgentResult.Cancelled("stopped");
            }
        });

        var result = await coordinator.CoordinateAsync(new ExecutionCoordinationRequest(_execution.Id, scenario == "overruns" ? TimeSpan.FromMilliseconds(300) : null));

        Assert.True(result.IsSuccess);
        Assert.Equal(status, _execution.Status);
        Assert.Contains(reason, _execution.FailureReason);
        Assert.Contains(_store.Events, e => e.Type == expectedEvent);
        Assert.False(Directory.Exists(root));
        Assert.Null(await services.GetRequiredService<IResourceAllocationStore>().FindActiveByExecutionAsync(_execution.Id));
    }

    [Fact]
    public async Task An_unknown_repository_fails_the_execution_before_any_agent_runs_and_releases_the_resource()
    {
        _store.Repository = null;
        var ran = false;
        var (coordinator, services) = Build((_, _, _) => { ran = true; return Task.FromResult(AgentResult.Success()); });

        var result = await coordinator.CoordinateAsync(new ExecutionCoordinationRequest(_execution.Id));

        Assert.Equal("not_found", result.Error?.Code);
        Assert.False(ran);
        Assert.Equal(ExecutionStatus.Failed, _execution.Status);
        Assert.Equal(WorkspaceStatus.Failed, _execution.Workspace!.Status);
        Assert.Contains(_store.Events, e => e.Type == ExecutionEventType.ExecutionFailed);
        Assert.Contains(_store.Events, e => e.Type == ExecutionEventType.ResourceReleased);
        Assert.Null(await services.GetRequiredService<IResourceAllocationStore>().FindActiveByExecutionAsync(_execution.Id));
    }

    private (IExecutionCoordinator, IServiceProvider) Build(Func<AgentExecutionContext, IServiceProvider, CancellationToken, Task<AgentResult>> run)
    {
        var services = new ServiceCollection();
        services.AddApplication();
        services.AddInMemoryResourceAllocationStore();
        services.AddExecutionPlane();
        services.Configure<ResourceAllocationLeaseOptions>(options => options.HeartbeatInterval = TimeSpan.FromMilliseconds(50));
        services.AddSingleton<IAgent>(provider => new ScriptedAgent((context, cancellationToken) => run(context, provider, cancellationToken)));
        services.AddSingleton<IExecutionRepository>(_store);
        services.AddSingleton<IExecutionCoordinationCatalog>(_store);
        services.AddSingleton<IUnitOfWork>(_store);
        services.AddSingleton<IExecutionEventStore>(_store);
        var provider = services.BuildServiceProvider();
        return (provider.CreateScope().ServiceProvider.GetRequiredService<IExecutionCoordinator>(), provider);
    }

    private string Git(params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = _origin, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output.Trim();
    }

    private sealed class ScriptedAgent(Func<AgentExecutionContext, CancellationToken, Task<AgentResult>> run) : IAgent
    {
        public string AgentKey => AgentDefinitions.ClaudeCode;

        public async Task<AgentResult> ExecuteAsync(AgentExecutionContext context, IAgentObserver observer, CancellationToken cancellationToken = default)
        {
            await observer.OnStartedAsync(new AgentStartedNotification(context.ExecutionId, AgentKey, DateTimeOffset.UtcNow));
            var result = await run(context, cancellationToken);
            await observer.OnCompletedAsync(new AgentCompletedNotification(context.ExecutionId, result.Status, result.Summary ?? result.Error, DateTimeOffset.UtcNow));
            return result;
        }
    }

    private sealed class Store : IExecutionRepository, IExecutionCoordinationCatalog, IUnitOfWork, IExecutionEventStore
    {
        private Execution? _execution;
        public Agent? Agent;
        public Project? Project;
        public AgentResource? Resource;
        public Repository? Repository;
        public DevelopmentTask? DevTask;
        public List<ExecutionStatus> Saved { get; } = [];
        public List<(ExecutionEventType Type, string? Message)> Events { get; } = [];

        public Task<Execution?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => Task.FromResult(_execution);
        public Task AddAsync(Execution execution, CancellationToken cancellationToken = default) { _execution = execution; return Task.CompletedTask; }
        public Task<bool> TryCancelIfPendingAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<DevelopmentTask?> GetTaskAsync(Guid taskId, CancellationToken cancellationToken = default) => Found(DevTask, DevTask?.Id == taskId);
        public Task<Project?> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default) => Found(Project, Project?.Id == projectId);
        public Task<AgentResource?> GetAgentResourceAsync(Guid agentResourceId, CancellationToken cancellationToken = default) => Found(Resource, Resource?.Id == agentResourceId);
        public Task<IReadOnlyList<AgentResource>> ListAgentResourcesAsync(Guid organizationId, Guid agentId, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<AgentResource>>(Resource is null ? [] : [Resource]);
        public Task<Agent?> GetAgentAsync(Guid agentId, CancellationToken cancellationToken = default) => Found(Agent, Agent?.Id == agentId);
        public Task<Repository?> GetRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default) => Found(Repository, Repository?.Id == repositoryId);

        public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            lock (Saved) Saved.Add(_execution!.Status);
            return Task.FromResult(1);
        }

        public Task AppendAsync(Guid executionId, ExecutionEventType type, string? message = null, string? payloadJson = null, CancellationToken cancellationToken = default)
        {
            lock (Events) Events.Add((type, message));
            return Task.CompletedTask;
        }

        public Task AppendAsync(ExecutionEvent executionEvent, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        private static Task<T?> Found<T>(T? value, bool matches) where T : class => Task.FromResult(matches ? value : null);
    }
}
