/*
 * Walks an execution through its status transitions and checks which moves succeed and which fail
 * with a "conflict" code. It covers success with a result snapshot, refusals between terminal
 * statuses, and a retry out of dead letter. It also checks the workspace an execution owns: it may
 * only be assigned to that execution, and it moves from resolving repositories to ready to
 * disposed.
 */
using AgentOrchestrator.Domain.Executions;

namespace AgentOrchestrator.Tests.Domain;

public class ExecutionTests
{
    /// <summary>
    /// Builds a running execution in the order the domain requires: queued, then a resource is
    /// assigned, then preparing, then started.
    /// </summary>
    private static Execution Running()
    {
        var execution = Execution.Create(Guid.NewGuid());
        Assert.True(execution.MarkQueued().IsSuccess);
        Assert.True(execution.AssignAgentResource(Guid.NewGuid()).IsSuccess);
        Assert.True(execution.MarkPreparing().IsSuccess);
        Assert.True(execution.MarkStarted().IsSuccess);
        return execution;
    }

    [Fact]
    public void Claimed_execution_runs_to_success_with_its_snapshot()
    {
        var execution = Running();
        var snapshot = ExecutionResultSnapshot.Create("done", "https://example.test/pr/1");

        Assert.True(execution.MarkSucceeded(snapshot).IsSuccess);
        Assert.Equal(ExecutionStatus.Succeeded, execution.Status);
        Assert.Equal("https://example.test/pr/1", execution.ResultSnapshot!.Artifacts!.PullRequestUrl);
        Assert.NotNull(execution.AccumulatedAgentSeconds);
        // Once succeeded, the execution is terminal, so a late failure is a conflict.
        Assert.Equal("conflict", execution.MarkFailed("late").Error!.Code);
    }

    [Fact]
    public void Preparing_needs_an_assigned_resource()
    {
        var execution = Execution.Create(Guid.NewGuid());

        // A fresh execution has no assigned resource, so it cannot enter preparing, nor skip
        // straight to started.
        Assert.Equal("conflict", execution.MarkPreparing().Error!.Code);
        Assert.Equal("conflict", execution.MarkStarted().Error!.Code);
    }

    [Fact]
    public void Terminal_statuses_refuse_each_other()
    {
        var timedOut = Running();
        Assert.True(timedOut.MarkTimedOut().IsSuccess);
        Assert.Equal("Execution timed out.", timedOut.FailureReason);
        Assert.True(timedOut.MarkCancelled().IsFailure);

        var cancelled = Running();
        Assert.True(cancelled.MarkCancelled().IsSuccess);
        Assert.True(cancelled.MarkTimedOut().IsFailure);
        Assert.True(cancelled.MarkFailed("x").IsFailure);
    }

    [Fact]
    public void Retry_after_dead_letter_resets_the_attempt_and_records_the_revival()
    {
        var execution = Running();
        execution.AssignNode(Guid.NewGuid());
        // A running execution cannot be dead-lettered; it must fail first.
        Assert.True(execution.MarkDeadLettered(DateTimeOffset.UtcNow).IsFailure);
        Assert.True(execution.MarkFailed("boom").IsSuccess);
        Assert.True(execution.MarkDeadLettered(DateTimeOffset.UtcNow).IsSuccess);
        Assert.True(execution.IsDeadLettered);

        Assert.True(execution.RequeueForRetry(nextAttemptAt: null).IsSuccess);

        Assert.Equal(ExecutionStatus.Pending, execution.Status);
        // One requeue moves the attempt count from 1 to 2, while the last failure reason is kept.
        Assert.Equal(2, execution.AttemptCount);
        Assert.True(execution.WasRevivedFromDeadLetter);
        Assert.False(execution.IsDeadLettered);
        // The retry starts clean, with the resource and node assignments cleared so the execution
        // can be claimed again.
        Assert.Null(execution.AgentResourceId);
        Assert.Null(execution.ExecutionNodeId);
        Assert.Equal("boom", execution.FailureReason);
        // The execution is now pending rather than dead-lettered, so a second requeue is refused.
        Assert.True(execution.RequeueForRetry(null).IsFailure);
    }

    [Fact]
    public void Workspace_belongs_to_its_execution_and_walks_its_states()
    {
        var execution = Execution.Create(Guid.NewGuid());
        // The workspace was created for some other execution id, so assigning it here fails.
        Assert.True(execution.AssignWorkspace(Workspace.Create(Guid.NewGuid())).IsFailure);

        var workspace = Workspace.Create(execution.Id);
        var repositoryId = Guid.NewGuid();
        Assert.True(workspace.AddRepository(repositoryId, RepositoryRevision.Branch("main").Value!).IsSuccess);
        Assert.True(execution.AssignWorkspace(workspace).IsSuccess);

        // Ready and disposed are both refused while the workspace's repository is still
        // unresolved. Once the repository is resolved, ready succeeds, failed is refused and
        // disposed succeeds.
        Assert.True(workspace.MarkReady().IsFailure);
        Assert.True(workspace.MarkDisposed().IsFailure);
        // Resolving an id that was never added gives "not_found", not a conflict.
        Assert.Equal("not_found", workspace.ResolveRepository(Guid.NewGuid(), "abc").Error!.Code);
        Assert.True(workspace.ResolveRepository(repositoryId, "abc").IsSuccess);
        Assert.True(workspace.MarkReady().IsSuccess);
        Assert.True(workspace.MarkFailed("late").IsFailure);
        Assert.True(workspace.MarkDisposed().IsSuccess);
        Assert.True(RepositoryRevision.Branch(" ").IsFailure);
    }
}
