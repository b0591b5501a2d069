// Stand-in for the Control Plane server (not part of this code base) that ao-local-agent calls. It answers
// every call the agent makes (claim, events, status reports, lease renew/release, credential reference, node
// capabilities, log relay, `config`, and a release channel), refuses a wrong X-Api-Key with 401, keeps its
// state in memory, hands out the executions described in the JSON file it is given at start, and shows all
// it received at GET /stub/state.
// Start: dotnet run --project stubs/ControlPlane -- --urls http://127.0.0.1:5100 --apiKey <organization key> --executions <file.json>
// The file: {"executions":[{"title","description","agentKey","accessMode":"Subscription|Api","model","cloneUrl","revision",
//            "revisionKind":"Branch|Commit","executionMode","apiKey":"<key handed out by the credential call>",
//            "credentialReference":"<name of the key saved by `ao-local-agent configure`>"}],
//            "webAppBaseUrl":"…", "release":{"version":"…","artifacts":{"<RID>":"<archive path>"}}} (all but title, agentKey, cloneUrl optional)
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentOrchestrator.Contracts.Common;
using AgentOrchestrator.Contracts.Executions;
using AgentOrchestrator.Contracts.LocalAgents;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();
var apiKey = app.Configuration["apiKey"] ?? throw new InvalidOperationException("Start with --apiKey <organization API key>.");
var plan = JsonSerializer.Deserialize<Plan>(File.ReadAllText(app.Configuration["executions"] ?? throw new InvalidOperationException("Start with --executions <file.json>.")), JsonSerializerOptions.Web)!;
var organizationId = Guid.NewGuid();
var runs = plan.Executions.Select(p => new Run { Plan = p }).ToList();
var nodes = new Dictionary<Guid, JsonObject>();
var logs = new List<object>();
var refused = new List<string>();
var gate = new object();

// Every Control Plane call carries the organization key; `config` and the release channel are read without it.
app.Use(async (http, next) =>
{
    var path = http.Request.Path.Value ?? "";
    if (path.StartsWith("/api/") && http.Request.Headers["X-Api-Key"] != apiKey)
    {
        lock (gate) refused.Add($"{DateTimeOffset.UtcNow:O} {http.Request.Method} {path}");
        http.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("/api/executions/claim", (ClaimExecutionsRequest request, HttpContext http) =>
{
    lock (gate)
        return runs.Where(r => r.Status == "Pending").Take(Math.Max(0, request.MaxCount)).Select(run =>
        {
            (run.Status, run.AllocationId, run.LeaseToken, run.LeaseExpiresAt, run.Node) =
                ("Claimed", Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow.AddMinutes(5), http.Request.Headers["X-Node-Id"].ToString());
            var p = run.Plan;
            var kind = p.RevisionKind ?? (p.Revision.Length == 40 && p.Revision.All(Uri.IsHexDigit) ? "Commit" : "Branch");
            var name = Path.GetFileNameWithoutExtension(p.CloneUrl.TrimEnd('/'));
            return new ClaimedExecutionResponse(run.ExecutionId, run.TaskId, run.AgentResourceId, run.AllocationId.Value, run.LeaseToken.Value, run.LeaseExpiresAt.Value,
                new ExecutionCoordinationSnapshotResponse(organizationId, run.ProjectId, run.WorkspaceId, p.Title, p.Description, run.AgentId, p.AgentKey, p.AccessMode,
                    [run.RepositoryId], [new WorkspaceRepositoryBindingResponse(run.RepositoryId, name, p.CloneUrl, kind == "Branch" ? p.Revision : "main", kind, p.Revision)],
                    p.Model, p.ExecutionMode, AgentCredentialReferenceId: p.CredentialReference));
        }).ToList();
});

app.MapPost("/api/executions/{id:guid}/events", (Guid id, AppendExecutionEventRequest request) =>
{
    lock (gate)
    {
        if (Find(id) is not { } run) return Results.NotFound();
        run.Events.Add(new { at = DateTimeOffset.UtcNow, request.Type, request.Message, request.PayloadJson });
        return Results.Ok();
    }
});

// Each report moves the execution one step; the same report twice is accepted, an impossible one is 409.
app.MapPost("/api/executions/{id:guid}/report/{transition}", async (Guid id, string transition, HttpRequest http) =>
{
    var text = await new StreamReader(http.Body).ReadToEndAsync();
    var body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    string[] from = transition switch
    {
        "preparing" => ["Claimed"],
        "running" => ["Preparing"],
        "succeeded" => ["Running"],
        "failed" or "timed-out" or "cancelled" => ["Claimed", "Preparing", "Running"],
        _ => [],
    };
    var to = string.Concat(transition.Split('-').Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    lock (gate)
    {
        if (Find(id) is not { } run || from.Length == 0) return Results.NotFound();
        var accepted = run.Status == to || from.Contains(run.Status);
        run.Reports.Add(new { at = DateTimeOffset.UtcNow, transition, accepted, body });
        if (!accepted) return Results.Conflict(new { error = $"Cannot go from {run.Status} to {to}." });
        run.Status = to;
        return Results.Ok();
    }
});

app.MapPost("/api/executions/{id:guid}/lease/renew", (Guid id, RenewExecutionLeaseRequest request) =>
{
    lock (gate)
    {
        if (Lease(id, request.AllocationId, request.LeaseToken) is { } refusal) return refusal;
        var run = Find(id)!;
        run.LeaseExpiresAt = DateTimeOffset.UtcNow + request.ExtendBy;
        run.Renewals++;
        return Results.Ok(new RenewedExecutionLeaseResponse(request.AllocationId, request.LeaseToken, run.LeaseExpiresAt.Value, DateTimeOffset.UtcNow));
    }
});

app.MapPost("/api/executions/{id:guid}/lease/release", (Guid id, ReleaseExecutionLeaseRequest request) =>
{
    lock (gate)
    {
        if (Lease(id, request.AllocationId, request.LeaseToken) is { } refusal) return refusal;
        Find(id)!.LeaseReleasedAt = DateTimeOffset.UtcNow;
        return Results.Ok();
    }
});

// The credential of an Api-mode execution, checked against the lease and attempt headers the agent sends; an
// execution given no apiKey in the file has no central credential (404), so the agent falls back to its local key.
app.MapPut("/api/executions/{id:guid}/credential-reference", (Guid id, JsonObject body, HttpRequest http) =>
{
    var (leaseId, attempt) = (http.Headers["X-Execution-Lease-Id"].ToString(), http.Headers["X-Execution-Attempt"].ToString());
    lock (gate)
    {
        if (Find(id) is not { } run) return Results.NotFound();
        run.CredentialCalls.Add(new { at = DateTimeOffset.UtcNow, body, leaseId, attempt });
        if (run.LeaseReleasedAt is not null || leaseId != run.LeaseToken?.ToString() || attempt != "1")
            return Results.Conflict(new { success = false, error = "This agent does not hold the lease for this attempt." });
        if (run.Plan.AccessMode != "Api" || run.Plan.ApiKey is null) return Results.NotFound(new { success = false, error = "No central credential." });
        var variable = run.Plan.AgentKey == "openai-api" ? "OPENAI_API_KEY" : "ANTHROPIC_API_KEY";
        var credential = new ExecutionCredentialResponse("ApiKey", new Dictionary<string, string> { [variable] = run.Plan.ApiKey });
        return Results.Json(new { success = true, data = credential });
    }
});

app.MapPut("/api/nodes/{nodeId:guid}/capabilities", (Guid nodeId, ReportNodeCapabilitiesRequest request) =>
{
    lock (gate)
    {
        var node = nodes.TryGetValue(nodeId, out var known) ? known : nodes[nodeId] = new JsonObject { ["reports"] = 0 };
        node["reports"] = (int)node["reports"]! + 1;
        node["lastReportAt"] = DateTimeOffset.UtcNow;
        node["capabilities"] = JsonSerializer.SerializeToNode(request, JsonSerializerOptions.Web);
    }
    return Results.Ok();
});

app.MapPost("/api/nodes/{nodeId:guid}/logs", (Guid nodeId, RelayLogEntriesRequest request) =>
{
    lock (gate)
    {
        logs.AddRange(request.Entries.Select(e => new { nodeId, request.NodeName, e.Timestamp, e.Level, e.Message }));
        logs.Add(new { nodeId, request.NodeName, Timestamp = DateTimeOffset.UtcNow, Level = "Stub", Message = $"batch of {request.Entries.Count}, {request.DroppedEntryCount} dropped" });
    }
    return Results.Ok();
});

app.MapGet("/config", (HttpRequest http) => new WebAppConfigResponse(plan.WebAppBaseUrl ?? $"{http.Scheme}://{http.Host}/"));

// Release channel: a manifest built from the archives named in the file, each checksum taken from the bytes served.
app.MapGet("/release/manifest.json", (HttpRequest http) => plan.Release is not { } release ? Results.NotFound()
    : Results.Json(new ReleaseManifest(release.Version, File.GetLastWriteTimeUtc(release.Artifacts.Values.First()), release.Artifacts.ToDictionary(
        a => a.Key,
        a => new ReleaseManifestArtifact($"{http.Scheme}://{http.Host}/release/{a.Key}/{Path.GetFileName(a.Value)}", Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(a.Value))))))));
app.MapGet("/release/{rid}/{file}", (string rid, string file) => plan.Release?.Artifacts.TryGetValue(rid, out var path) == true && Path.GetFileName(path) == file
    ? Results.File(path, "application/octet-stream") : Results.NotFound());

app.MapGet("/stub/state", () => { lock (gate) return Results.Json(new { organizationId, executions = runs, nodes, logs, refused }); });

app.Run();

Run? Find(Guid id) => runs.FirstOrDefault(r => r.ExecutionId == id && r.Status != "Pending");

// 404 for an unknown or released allocation (the agent reads it as a lost lease), 409 for a wrong token.
IResult? Lease(Guid id, Guid allocationId, Guid leaseToken) =>
    Find(id) is not { } run || run.AllocationId != allocationId || run.LeaseReleasedAt is not null ? Results.NotFound()
    : run.LeaseToken != leaseToken ? Results.Conflict() : null;

sealed record Plan(List<PlannedExecution> Executions, string? WebAppBaseUrl = null, PlannedRelease? Release = null);
sealed record PlannedExecution(string Title, string AgentKey, string CloneUrl, string? Description = null, string AccessMode = "Subscription", string? Model = null,
    string Revision = "main", string? RevisionKind = null, string? ExecutionMode = null, string? ApiKey = null, string? CredentialReference = null);
sealed record PlannedRelease(string Version, Dictionary<string, string> Artifacts);

sealed class Run
{
    public required PlannedExecution Plan { get; init; }
    public Guid ExecutionId { get; } = Guid.NewGuid();
    public Guid TaskId { get; } = Guid.NewGuid();
    public Guid AgentResourceId { get; } = Guid.NewGuid();
    // A Control Plane seeds Agent.Id from the built-in catalog, so the agent's key can be found from its id.
    public Guid AgentId => AgentOrchestrator.Domain.Agents.BuiltInAgentCatalog.Entries.FirstOrDefault(e => e.Key == Plan.AgentKey)?.Id ?? Guid.Empty;
    public Guid ProjectId { get; } = Guid.NewGuid();
    public Guid WorkspaceId { get; } = Guid.NewGuid();
    public Guid RepositoryId { get; } = Guid.NewGuid();
    public string Status { get; set; } = "Pending";
    public string? Node { get; set; }
    public Guid? AllocationId { get; set; }
    public Guid? LeaseToken { get; set; }
    public DateTimeOffset? LeaseExpiresAt { get; set; }
    public DateTimeOffset? LeaseReleasedAt { get; set; }
    public int Renewals { get; set; }
    public List<object> Events { get; } = [];
    public List<object> Reports { get; } = [];
    public List<object> CredentialCalls { get; } = [];
}
