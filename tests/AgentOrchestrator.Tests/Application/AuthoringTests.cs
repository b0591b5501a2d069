/*
 * Exercises the task-template, workflow-authoring and workflow-run application services against
 * one shared in-memory store, checking both the results they return and the entities they leave
 * behind. The constructor seeds an organization, a project linked to one repository, an agent and
 * a subscription seat, and each factory method wires a service so that every port it takes is that
 * same store. Because the services share one table, an entity one service writes is visible to the
 * next service and to the assertions. Optimistic concurrency is tested by passing the draft or
 * template version just read, or a version one off from it, and expecting a "conflict" error code.
 */
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Organizations;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Repositories;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;

namespace AgentOrchestrator.Tests.Application;

/// <summary>
/// xUnit builds a new instance for each test, so every test starts from a freshly seeded store with
/// a zero save count.
/// </summary>
public class AuthoringTests
{
    private readonly HostStore _host = new();
    private readonly Organization _organization = Organization.Create(OrganizationTier.Pro);
    private readonly Project _project;
    private readonly Agent _agent = new(Guid.NewGuid(), DateTimeOffset.UtcNow);
    private readonly AgentResource _seat;
    private readonly Repository _repository = Repository.Create("api", "https://git.example/api.git", "main");

    /// <summary>
    /// Project and seat need the organization's id, so they are created here rather than in field
    /// initializers. The link is what lets templates and tasks name the repository; removing it
    /// later makes them fail validation.
    /// </summary>
    public AuthoringTests()
    {
        _project = Project.Create(_organization.Id);
        _seat = AgentResource.Create(_organization.Id, _agent.Id, "seat", AgentAccessMode.Subscription);
        _host.Seed(_organization, _project, _agent, _seat, _repository).Link(_project, _repository);
    }

    /// <summary>
    /// Passing the one store for all six ports keeps the template, the task it creates and the
    /// workflow it edits in the same table.
    /// </summary>
    private TaskTemplateApplicationService Templates() => new(_host, _host, _host, _host, _host, _host);

    private WorkflowAuthoringApplicationService Authoring() => new(_host, _host, _host, _host);

    /// <summary>
    /// The quota service refuses nothing, while the payment compliance service is the real one, so
    /// the run test's outcome depends only on the organization's tier and due date.
    /// </summary>
    private WorkflowRunApplicationService Runs() =>
        new(_host, _host, _host, _host, _host, _host, new NullExecutionQuotaService(), new PaymentComplianceService(), _host, _host);

    [Fact]
    public async Task Template_applies_its_current_contents_only_while_its_references_still_hold()
    {
        var templates = Templates();
        var template = (await templates.CreateAsync(_project.Id, "Bump", "Bump packages.", [_agent.Id], [_repository.Id], _seat.Id)).Value!;
        var workflow = (await Authoring().CreateAsync(_project.Id, "Nightly", "Nightly work.")).Value!;

        var task = (await templates.ApplyToNewTaskAsync(template.Id, null)).Value!;
        // The version is one past the current draft version, so the edit is refused as a conflict
        // before anything is written; the next call uses the current version and succeeds.
        var stale = await templates.ApplyToDraftTaskStepAsync(template.Id, workflow.Id, workflow.Draft.Version + 1, true);
        var step = (await templates.ApplyToDraftTaskStepAsync(template.Id, workflow.Id, workflow.Draft.Version, true)).Value!;

        // The task records which template and template version it came from (a new template is
        // version 1) and carries over the template's seat as its preferred resource.
        Assert.Equal((template.Id, 1, _seat.Id), (task.SourceTaskTemplateId, task.SourceTaskTemplateVersion, task.PreferredAgentResourceId));
        Assert.Equal([_repository.Id], task.RepositoryIds);
        // Same checks that the stored task is the very object that was returned and that it is the
        // only task in the table.
        Assert.Same(task, _host.All<DevelopmentTask>().Single());
        Assert.Equal("conflict", stale.Error!.Code);
        Assert.Equal((template.Id, 1), (step.SourceTaskTemplateId, step.SourceTaskTemplateVersion));
        // An agent id the store cannot find is rejected. The next line shows that one unknown id
        // still fails even when a known agent and a seat are also given.
        Assert.Equal("validation", (await templates.CreateAsync(_project.Id, "Bad", "x", [Guid.NewGuid()], [], null)).Error!.Code);
        Assert.Equal("validation", (await templates.CreateAsync(_project.Id, "Bad", "x", [Guid.NewGuid(), _agent.Id], [], _seat.Id)).Error!.Code);

        var otherProject = Project.Create(_organization.Id);
        _host.Seed(otherProject);
        var foreign = (await Authoring().CreateAsync(otherProject.Id, "Other", "Other.")).Value!;
        // The template belongs to the first project, so applying it to a workflow in another
        // project of the same organization is refused.
        Assert.Equal("validation", (await templates.ApplyToDraftTaskStepAsync(template.Id, foreign.Id, foreign.Draft.Version, true)).Error!.Code);

        _host.Unlink(_project, _repository);
        // With the repository unlinked, the template's stored reference no longer holds, so
        // applying it fails validation; once it is archived the failure becomes a conflict
        // instead.
        Assert.Equal("validation", (await templates.ApplyToNewTaskAsync(template.Id, null)).Error!.Code);
        Assert.True((await templates.ArchiveAsync(template.Id, template.Version)).IsSuccess);
        Assert.Equal("conflict", (await templates.ApplyToNewTaskAsync(template.Id, null)).Error!.Code);
        // None of the refused applications added a task; the table still holds only the one from
        // the start of the test.
        Assert.Single(_host.All<DevelopmentTask>());
    }

    [Fact]
    public async Task Workflow_draft_edits_need_the_current_version_and_publish_numbers_each_revision()
    {
        var authoring = Authoring();
        var workflow = (await authoring.CreateAsync(_project.Id, "Fix and review", "Fix, then review.")).Value!;
        var fix = (await authoring.AddDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, true, "Fix", "Fix it.", [_agent.Id], [], null)).Value!;
        // Adding the first step advanced the draft version, so the version it was created with is
        // now stale.
        var staleVersion = workflow.Draft.Version - 1;

        Assert.Equal("conflict", (await authoring.AddDraftTaskStepAsync(workflow.Id, staleVersion, false, "Review", "Review it.", [_agent.Id], [], null)).Error!.Code);
        var review = (await authoring.AddDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, false, "Review", "Review it.", [_agent.Id], [], null)).Value!;
        // Two steps with no edge between them cannot be published; connecting them with a success
        // edge makes the same draft publishable.
        Assert.Equal("validation", (await authoring.PublishAsync(workflow.Id, workflow.Draft.Version)).Error!.Code);
        Assert.True((await authoring.AddDraftEdgeAsync(workflow.Id, workflow.Draft.Version, fix.Id, WorkflowOutcome.Succeeded, review.Id, null)).IsSuccess);
        Assert.Equal("conflict", (await authoring.PublishAsync(workflow.Id, workflow.Draft.Version - 1)).Error!.Code);

        var first = (await authoring.PublishAsync(workflow.Id, workflow.Draft.Version)).Value!;
        // Publishing again with no edit in between is refused as a conflict, so a revision number
        // is only used up when the draft changed.
        Assert.Equal("conflict", (await authoring.PublishAsync(workflow.Id, workflow.Draft.Version)).Error!.Code);
        await authoring.UpdateDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, review.Id, null, "Review twice", "Review it twice.", [_agent.Id], null, null);
        var second = (await authoring.PublishAsync(workflow.Id, workflow.Draft.Version)).Value!;

        // Revisions are numbered 1, 2, … per workflow, and the workflow points at the newest one.
        Assert.Equal((1, 2), (first.Number, second.Number));
        Assert.Equal(second.Id, workflow.CurrentPublishedRevisionId);
        // The first revision still has both steps after the draft was edited, so a published
        // revision is a snapshot that later edits do not change.
        Assert.Equal(2, first.Steps.Count);
        Assert.Equal("validation", (await authoring.AddDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, false, "Audit", "Audit it.", [Guid.NewGuid()], [], null)).Error!.Code);
        Assert.True((await authoring.ArchiveAsync(workflow.Id)).IsSuccess);
        // After archiving, even an edit that passes the current version is refused as a conflict.
        Assert.Equal("conflict", (await authoring.AddDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, false, "More", "More.", [_agent.Id], [], null)).Error!.Code);
    }

    [Theory]
    [InlineData(OrganizationTier.Pro, -30, "payment_overdue")]
    [InlineData(OrganizationTier.Enterprise, -1, "payment_overdue")]
    [InlineData(OrganizationTier.Pro, null, null)]
    [InlineData(OrganizationTier.Free, -30, null)]
    public async Task Workflow_run_starts_only_for_an_organization_whose_payment_is_current(OrganizationTier tier, int? overdueDays, string? refusal)
    {
        // A negative day count puts the payment due date in the past; a null count leaves the
        // organization with no due date at all.
        var organization = Organization.Create(tier, overdueDays is { } days ? DateTimeOffset.UtcNow.AddDays(days) : null);
        var project = Project.Create(organization.Id);
        _host.Seed(organization, project);
        var authoring = Authoring();
        var workflow = (await authoring.CreateAsync(project.Id, "Upgrade", "Upgrade.")).Value!;
        await authoring.AddDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, true, "Upgrade", "Upgrade all.", [_agent.Id], [], null);
        await authoring.PublishAsync(workflow.Id, workflow.Draft.Version);
        // The save count is taken after authoring so that only saves made by starting the run are
        // compared below.
        var savesBefore = _host.Saves;

        var run = await Runs().StartRunAsync(workflow.Id, "root input");

        Assert.Equal(refusal, run.Error?.Code);
        // A refused start adds no run and makes no save; an allowed one adds one run and commits
        // it in exactly one save. The Free row shows that an overdue date alone does not refuse a
        // Free organization.
        Assert.Equal(refusal is null ? 1 : 0, _host.All<WorkflowRun>().Count());
        Assert.Equal(refusal is null ? 1 : 0, _host.Saves - savesBefore);
        if (refusal is null)
        {
            var execution = _host.All<Execution>().Single();
            Assert.Equal(ExecutionStatus.Pending, execution.Status);
            // The pending execution points at a task created for the run, whose title is the title
            // of the published step.
            Assert.Equal("Upgrade", _host.All<DevelopmentTask>().Single(t => t.Id == execution.TaskId).Title);
        }
    }
}
