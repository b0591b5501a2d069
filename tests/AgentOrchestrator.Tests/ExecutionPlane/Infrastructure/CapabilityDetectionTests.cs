using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.ExecutionPlane;
using AgentOrchestrator.ExecutionPlane.Agents.Capabilities;
using AgentOrchestrator.ExecutionPlane.Agents.CursorCli;
using AgentOrchestrator.ExecutionPlane.Processes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AgentOrchestrator.Tests.ExecutionPlane.Infrastructure;

[CollectionDefinition(nameof(ProcessEnvironment), DisableParallelization = true)]
public sealed class ProcessEnvironment;

/// <summary>Sets CURSOR_API_KEY for this process, so it runs alone.</summary>
[Collection(nameof(ProcessEnvironment))]
public class CapabilityDetectionTests
{
    private sealed class ThrowingProbe : IAgentCapabilityProbe
    {
        public string AgentKey => "broken";

        public Task<AgentCapabilityProbeResult> ProbeAsync(CancellationToken cancellationToken) =>
            throw new InvalidOperationException();
    }

    [Theory]
    [InlineData("git", null, true, "Subscription")]
    [InlineData("git", "key", true, "ApiKey")]
    [InlineData("false", null, false, null)]
    [InlineData("/no/such/cursor-agent", null, false, null)]
    public async Task A_cli_is_available_when_its_version_command_exits_zero(
        string executable, string? apiKey, bool available, string? authKind)
    {
        var original = Environment.GetEnvironmentVariable("CURSOR_API_KEY");
        Environment.SetEnvironmentVariable("CURSOR_API_KEY", apiKey);
        try
        {
            var probe = new CursorCliCapabilityProbe(new LocalProcessExecutor(), new CursorCliOptions { ExecutablePath = executable });

            Assert.Equal(new AgentCapabilityProbeResult(available, authKind), await probe.ProbeAsync(CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CURSOR_API_KEY", original);
        }
    }

    [Fact]
    public async Task The_hosted_detection_publishes_the_available_agents_for_reporting()
    {
        var services = new ServiceCollection()
            .AddSingleton(typeof(ILogger<>), typeof(NullLogger<>))
            .AddSingleton(new CursorCliOptions { ExecutablePath = "git" })
            .AddSingleton<IAgentCapabilityProbe, ThrowingProbe>()
            .AddExecutionPlane()
            .AddAgentCapabilityDetection();
        await using var provider = services.BuildServiceProvider();
        var latest = provider.GetRequiredService<LatestNodeCapabilities>();
        var hosted = provider.GetServices<IHostedService>().OfType<AgentCapabilityDetectionHostedService>().Single();

        await hosted.StartAsync(CancellationToken.None);
        for (var i = 0; i < 1000 && latest.Current is null; i++)
            await Task.Delay(20);
        await hosted.StopAsync(CancellationToken.None);

        var snapshot = latest.Current!;
        Assert.Contains("cursor-cli", snapshot.AgentKeys);
        Assert.DoesNotContain("broken", snapshot.AgentKeys);
        Assert.Equal(snapshot.AgentKeys.Order(StringComparer.Ordinal), snapshot.AgentKeys);
        Assert.Contains(snapshot.AuthKinds["cursor-cli"], new[] { "Subscription", "ApiKey" });
    }

    [Fact]
    public void AddExecutionPlane_keeps_the_event_store_the_host_registered()
    {
        var hostStore = new NullExecutionEventStore();
        using var provider = new ServiceCollection().AddSingleton<IExecutionEventStore>(hostStore).AddExecutionPlane().BuildServiceProvider();

        Assert.Same(hostStore, provider.GetRequiredService<IExecutionEventStore>());
    }
}
