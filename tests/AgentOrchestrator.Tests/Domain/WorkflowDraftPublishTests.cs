/*
 * Checks the rules a workflow draft must meet to publish. Steps must be reachable from the entry
 * step, any cycle needs a traversal bound, a stale draft version is a conflict, and nested
 * workflow targets must resolve, stay in the same project, not nest the parent itself and not go
 * too deep. Each edit passes the draft's current Version as its expected version.
 */
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Tests.Domain;

public class WorkflowDraftPublishTests
{
    private static readonly Guid[] Agents = [Guid.NewGuid()];

    private static (Workflow Workflow, Guid First, Guid Second) TwoSteps()
    {
        var workflow = Workflow.Create(Guid.NewGuid(), "Build");
        // The first step is added with the flag set to true and the second with it false.
        // Reachability is judged from the first, so the second is unreachable until an edge points
        // to it.
        var first = workflow.Draft.AddTaskStep(workflow.Draft.Version, true, "First", "do it", Agents).Value!;
        var second = workflow.Draft.AddTaskStep(workflow.Draft.Version, false, "Second", "then this", Agents).Value!;
        return (workflow, first.Id, second.Id);
    }

    /// <summary>
    /// Adds an edge and asserts that it was accepted, optionally capping how often it may be
    /// traversed.
    /// </summary>
    private static void Edge(Workflow workflow, Guid from, WorkflowOutcome outcome, Guid to, int? maxTraversals = null) =>
        Assert.True(workflow.Draft.AddEdge(workflow.Draft.Version, from, outcome, to, maxTraversals).IsSuccess);

    [Fact]
    public void Reachable_draft_publishes_once()
    {
        var (workflow, first, second) = TwoSteps();
        Edge(workflow, first, WorkflowOutcome.Succeeded, second);

        var published = workflow.PublishDraft(workflow.Draft.Version);

        Assert.True(published.IsSuccess, published.Error?.Message);
        // The first publish yields revision number 1.
        Assert.Equal(1, published.Value!.Number);
        // Publishing the same draft a second time is refused.
        Assert.True(workflow.PublishDraft(workflow.Draft.Version).IsFailure);
    }

    [Fact]
    public void Unreachable_step_and_unbounded_cycle_are_refused()
    {
        var (workflow, first, second) = TwoSteps();
        Assert.Equal("Every step must be reachable from the entry step.", workflow.PublishDraft(workflow.Draft.Version).Error!.Message);

        Edge(workflow, first, WorkflowOutcome.Succeeded, second);
        // With no traversal bound, the failed edge back to the first step makes an unbounded
        // cycle.
        Edge(workflow, second, WorkflowOutcome.Failed, first);
        Assert.Contains("cycle", workflow.PublishDraft(workflow.Draft.Version).Error!.Message);

        var bounded = TwoSteps();
        // The same loop with maxTraversals set on both edges is accepted.
        Edge(bounded.Workflow, bounded.First, WorkflowOutcome.Succeeded, bounded.Second, maxTraversals: 3);
        Edge(bounded.Workflow, bounded.Second, WorkflowOutcome.Failed, bounded.First, maxTraversals: 3);
        Assert.True(bounded.Workflow.PublishDraft(bounded.Workflow.Draft.Version).IsSuccess);
    }

    [Fact]
    public void Stale_version_is_a_conflict()
    {
        var (workflow, _, _) = TwoSteps();
        // Version 0 is stale once the two steps have been added, so the edit is a conflict before
        // its ids are even checked.
        Assert.Equal("conflict", workflow.Draft.AddEdge(0, Guid.NewGuid(), WorkflowOutcome.Succeeded, Guid.NewGuid()).Error!.Code);
    }

    [Fact]
    public void Nested_targets_are_checked_for_resolution_project_self_nesting_and_depth()
    {
        // Builds a parent workflow whose only step nests the revision id child, then publishes it
        // against the snapshot map that the given function builds.
        static Result<WorkflowRevision> Publish(Func<Workflow, Guid, Dictionary<Guid, WorkflowNestedTargetSnapshot>> closure)
        {
            var workflow = Workflow.Create(Guid.NewGuid(), "Parent");
            var child = Guid.NewGuid();
            workflow.Draft.AddWorkflowStep(workflow.Draft.Version, true, "Nested", child);
            return workflow.PublishDraft(workflow.Draft.Version, closure(workflow, child));
        }

        // An empty map leaves the child revision unresolved.
        Assert.Contains("could not be resolved", Publish((_, _) => []).Error!.Message);
        // The snapshot's project id differs from the parent's.
        Assert.Contains("same Project", Publish((_, child) => new() { [child] = new(child, Guid.NewGuid(), Guid.NewGuid(), false, []) }).Error!.Message);
        // The snapshot's workflow id is the parent's own id.
        Assert.Contains("nest itself", Publish((w, child) => new() { [child] = new(child, w.Id, w.ProjectId, false, []) }).Error!.Message);
        // Another workflow in the same project publishes.
        Assert.True(Publish((w, child) => new() { [child] = new(child, Guid.NewGuid(), w.ProjectId, false, []) }).IsSuccess);

        Assert.Contains($"cannot exceed {WorkflowDraft.MaxNestedDepth}", Publish((w, child) =>
        {
            // A chain of MaxNestedDepth plus one revisions, each listing the next as its target.
            // If MaxNestedDepth were 3, the chain would hold child and three revisions below it,
            // one level too many.
            var chain = Enumerable.Range(0, WorkflowDraft.MaxNestedDepth).Select(_ => Guid.NewGuid()).Prepend(child).ToArray();
            return chain.Select((id, i) => new WorkflowNestedTargetSnapshot(
                    id, Guid.NewGuid(), w.ProjectId, false, i + 1 < chain.Length ? [chain[i + 1]] : []))
                .ToDictionary(x => x.RevisionId);
        }).Error!.Message);
    }
}
