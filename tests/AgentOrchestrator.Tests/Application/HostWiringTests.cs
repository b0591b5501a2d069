/*
 * Builds the application's real dependency-injection graph from in-memory configuration, with the
 * in-memory allocation store, the file-backed secret store and a HostStore behind every port. The
 * tests then resolve services from that container to check credential resolution from a temporary
 * secrets file, price estimation, provider-compliance configuration, execution cancellation
 * through leases, release-manifest fetching and option validation. Building with validation
 * switched on means a missing or mis-scoped registration throws when the provider is built, before
 * any test code runs.
 */
using System.Net;
using AgentOrchestrator.Application;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Domain.Agents;
using AgentOrchestrator.Domain.Executions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Tests.Application;

/// <summary>
/// Disposable so that the temporary secrets file written by a test is removed after it.
/// </summary>
public sealed class HostWiringTests : IDisposable
{
    private static readonly Guid Org = Guid.NewGuid();
    /// <summary>
    /// A fresh random name per test instance keeps parallel tests from sharing or overwriting one
    /// secrets file.
    /// </summary>
    private readonly string _secretsPath = Path.Combine(Path.GetTempPath(), $"ao-secrets-{Guid.NewGuid():N}.json");
    private readonly HostStore _host = new();

    public void Dispose() => File.Delete(_secretsPath);

    private ServiceProvider Build(Dictionary<string, string?> settings)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddApplication(configuration).AddInMemoryResourceAllocationStore().AddFileBackedSecretStore(configuration);
        // Registers the one store under every interface it implements, so every port the container
        // needs resolves to the same object the test seeded.
        foreach (var port in typeof(HostStore).GetInterfaces()) services.AddSingleton(port, _host);
        // Scope validation makes resolving a scoped service from the root provider throw, which is
        // why the credential and cancellation tests open a scope first.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }

    [Fact]
    public async Task Credentials_resolve_from_the_secrets_file_or_the_host_and_are_dropped_on_dispose()
    {
        // The top-level key is the credential reference id that a resource names; its environment
        // variables become the resolved credential's contents.
        File.WriteAllText(_secretsPath, """
            {
              "team-key": { "Kind": "ApiKey", "EnvironmentVariables": { "ANTHROPIC_API_KEY": "sk-test" } }
            }
            """);
        var agent = new Agent(Guid.NewGuid(), DateTimeOffset.UtcNow);
        var key = AgentResource.Create(Org, agent.Id, "key", AgentAccessMode.Api, credentialReferenceId: "team-key");
        var missing = AgentResource.Create(Org, agent.Id, "gone", AgentAccessMode.Api, credentialReferenceId: "gone");
        // This API resource names no credential reference, so there is nothing to look up.
        var bare = AgentResource.Create(Org, agent.Id, "bare", AgentAccessMode.Api);
        var seat = AgentResource.Create(Org, agent.Id, "seat", AgentAccessMode.Subscription);
        _host.Seed(agent, key, missing, bare, seat);
        using var provider = Build(new() { ["SecretStore:File:Path"] = _secretsPath });
        using var scope = provider.CreateScope();
        var resolver = scope.ServiceProvider.GetRequiredService<ICredentialResolver>();
        var availability = scope.ServiceProvider.GetRequiredService<IAgentResourceAvailabilityProvider>();

        var credential = (await resolver.ResolveAsync(key.Id)).Value!;
        Assert.Equal((CredentialKind.ApiKey, "sk-test"), (credential.Kind, credential.EnvironmentVariables["ANTHROPIC_API_KEY"]));
        // Disposing the credential empties its environment variables, so the secret value does not
        // outlive its use.
        credential.Dispose();
        Assert.Empty(credential.EnvironmentVariables);
        // A subscription seat needs no secret and resolves to an empty credential rather than an
        // error.
        Assert.Empty((await resolver.ResolveAsync(seat.Id)).Value!.EnvironmentVariables);
        // A reference that is absent from the file is reported as not_found, an API resource with
        // no reference as validation, and an unknown resource id as not_found.
        Assert.Equal("not_found", (await resolver.ResolveAsync(missing.Id)).Error!.Code);
        Assert.Equal("validation", (await resolver.ResolveAsync(bare.Id)).Error!.Code);
        Assert.Equal("not_found", (await resolver.ResolveAsync(Guid.NewGuid())).Error!.Code);
        // Only the resource whose reference is missing from the file reports as unavailable; the
        // key and the seat are available.
        Assert.Equal(
            [AgentResourceAvailabilityStatus.Available, AgentResourceAvailabilityStatus.Unavailable, AgentResourceAvailabilityStatus.Available],
            [(await availability.GetAvailabilityAsync(key.Id)).Status, (await availability.GetAvailabilityAsync(missing.Id)).Status, (await availability.GetAvailabilityAsync(seat.Id)).Status]);

        // The same key fails validation after the file is rewritten with malformed JSON, so the
        // file's current contents decide each resolve.
        File.WriteAllText(_secretsPath, "{ not json");
        Assert.Equal("validation", (await resolver.ResolveAsync(key.Id)).Error!.Code);
    }

    [Fact]
    public async Task Price_estimates_only_priced_api_runs_with_both_token_counts()
    {
        using var provider = Build(new()
        {
            ["ModelPricing:Models:claude-sonnet-4-5:InputPerMillionTokensUsd"] = "3",
            ["ModelPricing:Models:claude-sonnet-4-5:OutputPerMillionTokensUsd"] = "15",
        });
        var catalog = provider.GetRequiredService<IModelPriceCatalog>();

        // Model lookup ignores case. Worked: 120,000 input tokens at 3 per million is 0.36 and
        // 8,000 output tokens at 15 per million is 0.12, totalling 0.48.
        Assert.Equal(0.48m, catalog.EstimateCostUsd(AgentAccessMode.Api, "Claude-Sonnet-4-5", 120_000, 8_000));
        // No estimate is given for subscription access, for a model with no configured price, or
        // when the output token count is missing.
        Assert.Null(catalog.EstimateCostUsd(AgentAccessMode.Subscription, "claude-sonnet-4-5", 120_000, 8_000));
        Assert.Null(catalog.EstimateCostUsd(AgentAccessMode.Api, "gpt-5", 120_000, 8_000));
        Assert.Null(catalog.EstimateCostUsd(AgentAccessMode.Api, "claude-sonnet-4-5", 120_000, null));
    }

    [Fact]
    public void Compliance_override_is_active_only_when_it_names_its_provider()
    {
        using var provider = Build(new()
        {
            ["ProviderCompliance:codex:Override"] = "codex",
            ["ProviderCompliance:CursorIndividual:Override"] = "cursor-indvidual",
        });
        var options = provider.GetRequiredService<IOptions<ProviderComplianceOptions>>().Value;

        // An override counts as active only when its value matches the section it sits under; the
        // second value matches no provider and is reported as unmatched instead.
        Assert.Equal(["codex"], options.ActiveOverrideSlugs());
        Assert.Equal(["cursor-indvidual"], options.UnmatchedOverrideSlugs());
        Assert.NotNull(ProviderComplianceReporting.DisclaimerFor("codex"));
        // With no configuration there are no active overrides.
        Assert.Empty(new ProviderComplianceOptions().ActiveOverrideSlugs());
    }

    [Theory]
    [InlineData("ProviderCompliance:Codx:Override")]
    [InlineData("ProviderCompliance:ClaudeCode:Override")]
    [InlineData("ProviderCompliance:Codex:Enabled")]
    public void Compliance_section_with_an_unknown_key_refuses_to_start(string key) =>
        Assert.Throws<InvalidOperationException>(() => Build(new() { [key] = "codex" }));

    [Fact]
    public async Task Cancel_stops_a_pending_execution_and_signals_a_running_one_through_its_lease()
    {
        using var provider = Build([]);
        using var scope = provider.CreateScope();
        var cancellation = scope.ServiceProvider.GetRequiredService<IExecutionCancellationService>();
        // The allocation store is resolved from the root provider, so it is the same instance the
        // cancellation service uses inside the scope.
        var store = provider.GetRequiredService<InMemoryResourceAllocationStore>();
        var resource = Guid.NewGuid();
        // Only the second execution is created with a resource, and only that one is moved on to
        // Running before a lease is taken for it.
        Execution pending = Execution.Create(Guid.NewGuid()), running = Execution.Create(Guid.NewGuid(), resource);
        _host.Seed(pending, running);
        Assert.True(running.MarkPreparing().IsSuccess && running.MarkStarted().IsSuccess);
        var lease = (await store.TryAcquireAsync(ResourceAllocation.CreateActive(Org, resource, running.Id, DateTimeOffset.MaxValue))).Value!;

        // A pending execution is cancelled directly and saved once.
        Assert.Equal(ExecutionCancellationSignal.Stopped, (await cancellation.CancelAsync(pending.Id)).Value);
        Assert.Equal((ExecutionStatus.Cancelled, 1), (pending.Status, _host.Saves));
        // A running execution keeps its status; cancelling it releases its lease, so renewing that
        // lease afterwards fails as not active.
        Assert.Equal(ExecutionCancellationSignal.SignalSent, (await cancellation.CancelAsync(running.Id)).Value);
        Assert.Equal(ExecutionStatus.Running, running.Status);
        Assert.Equal("lease_not_active", (await store.RenewAsync(lease.Id, lease.LeaseToken, TimeSpan.FromMinutes(1))).Error!.Code);
        // A second cancel of either execution is a conflict, and an unknown id is not_found.
        Assert.Equal("conflict", (await cancellation.CancelAsync(pending.Id)).Error!.Code);
        Assert.Equal("conflict", (await cancellation.CancelAsync(running.Id)).Error!.Code);
        Assert.Equal("not_found", (await cancellation.CancelAsync(Guid.NewGuid())).Error!.Code);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"version":"1.4.0","publishedAt":"2026-01-01T00:00:00Z","artifacts":{"linux-x64":{"url":"https://r.example/a","sha256":"ab"}}}""", "1.4.0")]
    [InlineData(HttpStatusCode.OK, "<html>", null)]
    [InlineData(HttpStatusCode.OK, """{"publishedAt":"2026-01-01T00:00:00Z"}""", null)]
    [InlineData(HttpStatusCode.NotFound, "", null)]
    [InlineData((HttpStatusCode)0, "", null)]
    public async Task Release_manifest_fetch_gives_null_instead_of_throwing(HttpStatusCode status, string body, string? version)
    {
        // The stub replaces the network, so each row feeds a fixed status and body to the fetch.
        using var client = new HttpClient(new StubHandler(status, body));

        var manifest = await ReleaseManifestFetch.TryFetchAsync(client, "https://r.example/manifest.json", CancellationToken.None);

        // Every failure row (non-JSON body, JSON without a version, 404, or a thrown request
        // error) yields null rather than an exception.
        Assert.Equal(version, manifest?.Version);
        Assert.Equal(version is null ? null : "ab", manifest?.Artifacts["linux-x64"].Sha256);
    }

    [Fact]
    public void Option_defaults_validate_and_a_lease_that_lapses_between_heartbeats_is_refused()
    {
        // The default values of all three option types pass their own validation.
        new ResourceAllocationLeaseOptions().Validate();
        new ExecutionTimeoutOptions().Validate();
        new LeaseSweeperOptions().Validate();

        // A one-hour heartbeat interval is rejected because the lease would lapse before the next
        // heartbeat renews it.
        Assert.Throws<InvalidOperationException>(() => new ResourceAllocationLeaseOptions { HeartbeatInterval = TimeSpan.FromHours(1) }.Validate());
        Assert.Throws<InvalidOperationException>(() => new ExecutionTimeoutOptions { Deadline = TimeSpan.Zero }.Validate());
        Assert.Throws<InvalidOperationException>(() => new LeaseSweeperOptions { BatchSize = 0 }.Validate());
    }

    private sealed class StubHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Status 0 stands for an unreachable host: the handler throws the same exception type
        /// HttpClient raises when a request fails.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            status == 0
                ? throw new HttpRequestException("unreachable")
                : Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
