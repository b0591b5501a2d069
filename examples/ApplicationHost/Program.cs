/*
 * Seeds an in-memory store with two organizations, their projects, one agent and two of its
 * resources, then writes a temporary secrets file and in-memory configuration for pricing and
 * routing. It builds the application's service container with that store standing in for
 * persistence, and drives the services in order: authoring and publishing a workflow, starting
 * runs, applying a task template, allocating a resource, resolving its credential, estimating cost
 * and cancelling the execution. Each call's result is printed as one line by Show or ShowResult,
 * and later steps reuse ids returned by earlier ones.
 */
using AgentOrchestrator.Application;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.Domain.Executions;
using AgentOrchestrator.Domain.Organizations;
using AgentOrchestrator.Domain.Projects;
using AgentOrchestrator.Domain.Tasks;
using AgentOrchestrator.Domain.Workflows;
using AgentOrchestrator.Examples.ApplicationHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// The host's own data: a paying organization and one whose payment is overdue, a project in each, the
// claude-code agent and two of its resources in the paying organization.
var organization = Organization.Create(OrganizationTier.Pro);
// Same Pro tier with an overdue-since date; PaymentComplianceService refuses any non-Free tier
// that has such a date, which step 2 shows.
var overdueOrganization = Organization.Create(OrganizationTier.Pro, DateTimeOffset.UtcNow.AddDays(-30));
var project = Project.Create(organization.Id);
var overdueProject = Project.Create(overdueOrganization.Id);
var agent = new Agent(BuiltInAgentCatalog.ClaudeCode.Id, BuiltInAgentCatalog.SeededAt);
var seat = AgentResource.Create(organization.Id, agent.Id, "Subscription seat", AgentAccessMode.Subscription);
// The credential reference must equal the key in the secrets file written below, and the model
// must equal the name used in the pricing keys.
var teamKey = AgentResource.Create(organization.Id, agent.Id, "Team API key", AgentAccessMode.Api,
    credentialReferenceId: "claude-team-key", model: "claude-sonnet-4-5");
var store = new InMemoryHostStore();
store.Seed(organization, overdueOrganization, project, overdueProject, agent, seat, teamKey);

// The secret store file, in the format the file-backed secret store reads.
var secretsPath = Path.Combine(Path.GetTempPath(), $"ao-example-secrets-{Guid.NewGuid():N}.json");
// The top-level key is the credential reference given to the team key resource.
File.WriteAllText(secretsPath,
    """{ "claude-team-key": { "Kind": "ApiKey", "EnvironmentVariables": { "ANTHROPIC_API_KEY": "sk-example-key" } } }""");

// At the configured rates, and if they apply per million tokens as the keys name, step 5's 120,000
// input tokens cost 0.36 USD and 8,000 output tokens 0.12 USD, 0.48 USD in all.
var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
{
    ["SecretStore:File:Path"] = secretsPath,
    ["ModelPricing:Models:claude-sonnet-4-5:InputPerMillionTokensUsd"] = "3",
    ["ModelPricing:Models:claude-sonnet-4-5:OutputPerMillionTokensUsd"] = "15",
    ["ResourceAllocation:Routing:PreferredAccessMode"] = "Api",
}).Build();

var services = new ServiceCollection()
    .AddApplication(configuration)
    .AddInMemoryResourceAllocationStore()
    .AddFileBackedSecretStore(configuration);
// Registered after AddApplication, so the host's stores replace its Null defaults.
foreach (var port in typeof(InMemoryHostStore).GetInterfaces())
    services.AddSingleton(port, store);
// ValidateOnBuild fails the build for any registration that cannot be constructed, and
// ValidateScopes forbids resolving scoped services from the root, hence the scope below.
using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
using var scope = provider.CreateScope();
var host = scope.ServiceProvider;
var authoring = host.GetRequiredService<IWorkflowAuthoringApplicationService>();
var runs = host.GetRequiredService<IWorkflowRunApplicationService>();

// 1. Author a workflow: two task steps, publish refused while the second is unreachable, an edge, publish.
var workflow = Show("create workflow",
    await authoring.CreateAsync(project.Id, "Fix and review", "Fix a bug, then review the fix."), w => $"'{w.Name}'");
// The true flag makes this the entry step; the step with false has no way in until the edge is
// added.
var fix = Show("add entry task step", await authoring.AddDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, true,
    "Fix the bug", "Make the failing test pass.", [agent.Id], [], null), s => $"'{s.Title}'");
var review = Show("add task step", await authoring.AddDraftTaskStepAsync(workflow.Id, workflow.Draft.Version, false,
    "Review the fix", "Review the change.", [agent.Id], [], null), s => $"'{s.Title}'");
// Expected to be refused; its default value is discarded.
Show("publish with 'Review the fix' unreachable",
    await authoring.PublishAsync(workflow.Id, workflow.Draft.Version), r => $"revision {r.Number}");
Show("add edge", await authoring.AddDraftEdgeAsync(workflow.Id, workflow.Draft.Version, fix.Id, WorkflowOutcome.Succeeded,
    review.Id, null), e => $"'{fix.Title}' --{e.Outcome}--> '{review.Title}'");
Show("publish", await authoring.PublishAsync(workflow.Id, workflow.Draft.Version),
    r => $"revision {r.Number} with {r.Steps.Count} steps and {r.Edges.Count} edge");

// 2. Start a run; in the overdue organization the start is refused.
Show("start run", await runs.StartRunAsync(workflow.Id), r => $"run {Short(r.Id)} ({r.Status})");
// Single throws unless the run materialized exactly one execution, the entry step's.
var execution = store.All<Execution>().Single();
var task = store.All<DevelopmentTask>().Single(t => t.Id == execution.TaskId);
Console.WriteLine($"{"  entry step materialized",-46} task '{task.Title}' {Short(task.Id)}, " +
    $"execution {Short(execution.Id)} ({execution.Status})");
// Set up without Show, so a failure here surfaces as a null dereference instead of a printed
// refusal.
var overdueWorkflow = (await authoring.CreateAsync(overdueProject.Id, "Nightly upgrade", "Upgrade dependencies.")).Value!;
await authoring.AddDraftTaskStepAsync(overdueWorkflow.Id, overdueWorkflow.Draft.Version, true,
    "Upgrade", "Upgrade every package.", [agent.Id], [], null);
await authoring.PublishAsync(overdueWorkflow.Id, overdueWorkflow.Draft.Version);
// Refused with payment_overdue.
Show("start run, organization's payment overdue", await runs.StartRunAsync(overdueWorkflow.Id), r => $"run {Short(r.Id)}");

// 3. A task template applied to a new task.
var templates = host.GetRequiredService<ITaskTemplateApplicationService>();
var template = Show("create task template", await templates.CreateAsync(project.Id, "Bump dependencies",
    "Update every package to its latest patch.", [agent.Id], [], null), t => $"'{t.Title}' v{t.Version}");
Show("apply template to a new task", await templates.ApplyToNewTaskAsync(template.Id, null),
    t => $"task '{t.Title}' {Short(t.Id)} from template v{t.SourceTaskTemplateVersion}");

// 4. Select and allocate a resource for the run's execution; a second allocation of it is refused.
var selection = host.GetRequiredService<IResourceSelectionService>();
var allocation = Show("select and allocate for the execution",
    await selection.SelectAndAllocateAsync(organization.Id, agent.Id, execution.Id),
    a => $"'{Resource(a).DisplayName}' ({Resource(a).AccessMode}), lease until {a.LeaseExpiresAt:HH:mm:ss}");
// Asks for the resource just leased under a new execution id; the existing allocation should make
// this refused.
Show($"allocate '{Resource(allocation).DisplayName}' for another execution",
    await selection.SelectAndAllocateAsync(organization.Id, agent.Id, Guid.NewGuid(), allocation.AgentResourceId),
    a => $"'{Resource(a).DisplayName}'");
// Renewal needs the allocation's lease token as well as its id.
Show("renew the lease by 2 h", await host.GetRequiredService<IResourceAllocationStore>()
    .RenewAsync(allocation.Id, allocation.LeaseToken, TimeSpan.FromHours(2)), a => $"lease until {a.LeaseExpiresAt:HH:mm:ss}");
ShowResult("release the lease", await host.GetRequiredService<IResourceAllocator>().ReleaseAsync(allocation.Id),
    () => $"allocation {allocation.Status}");

// 5. The API key of the allocated resource from the secret store file, and the run's cost estimate.
using var credential = Show("resolve credential of 'Team API key'",
    await host.GetRequiredService<ICredentialResolver>().ResolveAsync(teamKey.Id),
    c => $"{c.Kind} in {string.Join(", ", c.EnvironmentVariables.Keys)}");
// Model is non-null because the team key was created with one, and Api access means the estimate
// is not skipped.
var cost = host.GetRequiredService<IModelPriceCatalog>().EstimateCostUsd(teamKey.AccessMode, teamKey.Model!, 120_000, 8_000);
Console.WriteLine($"{"estimate cost, 120k in / 8k out tokens",-46} " +
    (cost is { } usd ? $"ok: {usd:0.00} USD on {teamKey.Model}" : "no price configured"));

// 6. Cancel the pending execution.
Show("cancel the execution", await host.GetRequiredService<IExecutionCancellationService>().CancelAsync(execution.Id),
    s => $"{s}, execution {execution.Status}");

// Runs only when every step above completed without throwing.
File.Delete(secretsPath);

// One line per call: the label, then the value on success or the refusal with its code and reason.
static T Show<T>(string label, Result<T> result, Func<T, string> describe)
{
    // The label is left-aligned in 46 characters so results line up in one column.
    Console.WriteLine($"{label,-46} {(result.IsSuccess ? $"ok: {describe(result.Value!)}" : Refusal(result.Error!))}");
    // On a refusal this is default, so only calls expected to succeed may have their value used
    // later.
    return result.Value!;
}

static void ShowResult(string label, Result result, Func<string> describe) =>
    Console.WriteLine($"{label,-46} {(result.IsSuccess ? $"ok: {describe()}" : Refusal(result.Error!))}");

static string Refusal(DomainError error) => $"refused ({error.Code}): {error.Message}";

// The first eight hex digits of the Guid's default hyphenated format.
static string Short(Guid id) => id.ToString()[..8];

// Not static because it captures teamKey and seat; any id other than the team key's is shown as
// the seat.
AgentResource Resource(ResourceAllocation a) => a.AgentResourceId == teamKey.Id ? teamKey : seat;
