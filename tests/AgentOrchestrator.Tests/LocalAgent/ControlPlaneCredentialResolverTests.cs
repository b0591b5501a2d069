using System.Net;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.Executions;
using AgentOrchestrator.Domain.Common;
using AgentOrchestrator.LocalAgent;
using Microsoft.Extensions.Logging.Abstractions;

namespace AgentOrchestrator.Tests.LocalAgent;

public sealed class ControlPlaneCredentialResolverTests
{
    private static readonly CredentialMaterial LocalMaterial = CredentialMaterial.HostAmbient();

    [Theory]
    [InlineData(HttpStatusCode.OK, "central")]
    [InlineData(HttpStatusCode.Conflict, "conflict")]
    [InlineData(HttpStatusCode.InternalServerError, "local")]
    public async Task An_api_claim_takes_the_central_key_fails_on_a_refused_lease_and_otherwise_falls_back(HttpStatusCode status, string outcome)
    {
        var claim = Claim();
        var cache = new RemoteClaimedExecutionCache();
        cache.Store([claim]);
        var handler = new Responder(status, """{"success":true,"data":{"kind":"ApiKey","environmentVariables":{"ANTHROPIC_API_KEY":"sk-central"}}}""");
        var resolver = new ControlPlaneCredentialResolver(cache, new Clients(handler), new LocalResolver(),
            NullLogger<ControlPlaneCredentialResolver>.Instance);

        var result = await resolver.ResolveAsync(claim.AgentResourceId);

        Assert.Equal($"/api/executions/{claim.ExecutionId:D}/credential-reference", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Equal(claim.LeaseToken.ToString(), handler.Request.Headers.GetValues("X-Execution-Lease-Id").Single());
        Assert.Equal("1", handler.Request.Headers.GetValues("X-Execution-Attempt").Single());
        switch (outcome)
        {
            case "central":
                Assert.Equal("sk-central", result.Value.EnvironmentVariables["ANTHROPIC_API_KEY"]);
                Assert.Equal(CredentialKind.ApiKey, result.Value.Kind);
                break;
            case "conflict":
                Assert.Equal("conflict", result.Error.Code);
                break;
            default:
                Assert.Same(LocalMaterial, result.Value);
                break;
        }
    }

    private static ClaimedExecutionResponse Claim()
    {
        var agentId = Guid.NewGuid();
        return new ClaimedExecutionResponse(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            DateTimeOffset.UtcNow.AddMinutes(5),
            new ExecutionCoordinationSnapshotResponse(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Fix the bug", null, agentId,
                "claude-api", "Api", [], []));
    }

    private sealed class Responder(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false) { BaseAddress = new Uri("http://control-plane.test/") };
    }

    private sealed class LocalResolver : ICredentialResolver
    {
        public Task<Result<CredentialMaterial>> ResolveAsync(Guid agentResourceId, CancellationToken cancellationToken = default)
            => Task.FromResult(Result.Success(LocalMaterial));
    }
}
