using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using AgentOrchestrator.Application.Abstractions;
using AgentOrchestrator.Contracts.Identity;
using AgentOrchestrator.LocalAgent;
using Microsoft.Extensions.DependencyInjection;

namespace AgentOrchestrator.Tests.LocalAgent;

/// <summary>Each verb through Main's dispatch, with the per-user files in a temporary folder.</summary>
public sealed class ProgramTests : IDisposable
{
    private static readonly string Key = OrganizationApiKeyFormat.Format(Guid.NewGuid(), new string('k', 43));
    private readonly string _root = Directory.CreateTempSubdirectory("ao-local-agent-tests-").FullName;
    private readonly StringWriter _output = new();
    private readonly StringWriter _error = new();

    public ProgramTests()
    {
        Environment.SetEnvironmentVariable("AO_LOCAL_AGENT_CONFIG", Path.Combine(_root, "cfg", "config.json"));
        Environment.SetEnvironmentVariable("AO_LOCAL_AGENT_SERVICE_ARTIFACT_ROOT", Path.Combine(_root, "svc"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("AO_LOCAL_AGENT_CONFIG", null);
        Environment.SetEnvironmentVariable("AO_LOCAL_AGENT_SERVICE_ARTIFACT_ROOT", null);
        Directory.Delete(_root, recursive: true);
    }

    private Task<int> Run(string? piped, params string[] args)
        => Program.RunAsync(args, _output, _error, piped is null ? null : new StringReader(piped));

    private Task<int> Setup(string url = "http://127.0.0.1:9") => Run(Key + "\n", "setup", "--control-plane", url, "--name", "test");

    [Fact]
    public async Task Setup_writes_a_valid_config_keeps_the_node_id_and_refuses_a_bad_url()
    {
        Assert.Equal(0, await Setup());
        var first = LocalAgentConfigFile.TryReadNodeIdentity();
        Assert.Equal(0, await Setup());
        Assert.Equal(first, LocalAgentConfigFile.TryReadNodeIdentity());
        Assert.Equal(1, await Setup("ftp://example"));
        Assert.Contains("Nothing was saved", _error.ToString());
        using var json = JsonDocument.Parse(File.ReadAllText(LocalAgentConfigFile.Path));
        var section = json.RootElement.GetProperty("LocalAgent");
        Assert.Empty(new LocalAgentOptions
        {
            ControlPlaneBaseUrl = section.GetProperty("ControlPlaneBaseUrl").GetString(),
            OrganizationApiKey = section.GetProperty("OrganizationApiKey").GetString(),
            NodeId = section.GetProperty("NodeId").GetString(),
            NodeName = section.GetProperty("NodeName").GetString(),
        }.Problems());
    }

    [Fact]
    public async Task Session_sets_shows_and_clears_the_owner()
    {
        Assert.Equal(0, await Setup());
        Assert.Equal(0, await Run(null, "session", "set-owner", "dev@example.com"));
        Assert.Equal(0, await Run(null, "session", "show"));
        Assert.Contains("declared as dev@example.com's", _output.ToString());
        Assert.Equal(0, await Run(null, "session", "clear"));
        Assert.Equal(0, await Run(null, "session", "show"));
        Assert.Contains("No session owner is declared", _output.ToString());
    }

    [Fact]
    public async Task Service_installs_reports_and_uninstalls_the_artifact()
    {
        Assert.Equal(0, await Run(null, "service", "install"));
        var artifact = ServiceArtifactPaths.Resolve().ArtifactPath;
        Assert.StartsWith(Path.Combine(_root, "svc"), artifact);
        Assert.Contains(Environment.ProcessPath!, File.ReadAllText(artifact));
        Assert.Equal(0, await Run(null, "service", "status"));
        Assert.Contains("Installed: " + artifact, _output.ToString());
        Assert.Equal(0, await Run(null, "service", "uninstall"));
        Assert.False(File.Exists(artifact));
    }

    [Fact]
    public async Task Configure_saves_a_submitted_key_and_refuses_a_wrong_token()
    {
        Assert.Equal(0, await Setup());
        var run = Run(null, "configure");
        string? url = null;
        while (url is null && !run.IsCompleted)
        {
            await Task.Delay(20);
            url = _output.ToString().Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("http://127.0.0.1:"));
        }
        using var client = new HttpClient();
        var page = new Uri(url!);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(new Uri(page, "/?token=wrong"))).StatusCode);
        var saved = await client.PostAsync(page, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["agent"] = "claude-api", ["name"] = "team-claude", ["key"] = "sk-test-key",
        }));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal(0, await run);
        var secrets = File.ReadAllText(LocalAgentSecretsFile.Path);
        Assert.Contains("team-claude", secrets);
        Assert.Contains("\"ANTHROPIC_API_KEY\": \"sk-test-key\"", secrets);
        Assert.Contains(LocalAgentSecretsFile.Path, File.ReadAllText(LocalAgentConfigFile.Path));
        Assert.Equal(0, await Setup());
        Assert.Contains(LocalAgentSecretsFile.Path, File.ReadAllText(LocalAgentConfigFile.Path));
    }

    [Fact]
    public async Task Configure_serves_past_a_reset_connection_and_times_out_past_an_idle_one()
    {
        using var reset = new TcpClient { LingerState = new LingerOption(true, 0) };
        using var idle = new TcpClient();
        var result = await ConfigureCommand.RunAsync(new LocalAgentOptions { ControlPlaneBaseUrl = "http://127.0.0.1:9" },
            _output, _error, TimeSpan.FromMilliseconds(300), openBrowser: _ => { }, onBound: endpoint =>
            {
                reset.Connect(endpoint);
                reset.GetStream().Write("GET /?tok"u8);
                reset.Close();
                idle.Connect(endpoint);
            });

        Assert.Equal(1, result);
        Assert.Contains("timed out before an API key was saved", _error.ToString());
    }

    [Fact]
    public async Task Update_refuses_an_archive_whose_checksum_does_not_match()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        var manifest = JsonSerializer.Serialize(new
        {
            version = "99.0.0", publishedAt = DateTimeOffset.UtcNow,
            artifacts = new Dictionary<string, object> { [RuntimeInformation.RuntimeIdentifier] = new { url = baseUrl + "/agent.tar.gz", sha256 = new string('0', 64) } },
        });
        var serving = Task.Run(async () =>
        {
            foreach (var body in new[] { manifest, "not the release" })
            {
                using var socket = await listener.AcceptTcpClientAsync();
                using var stream = socket.GetStream();
                using var reader = new StreamReader(stream);
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        });
        Environment.SetEnvironmentVariable("ReleaseChannel__ManifestUrl", baseUrl + "/manifest.json");
        try
        {
            Assert.Equal(1, await Run("", "update"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ReleaseChannel__ManifestUrl", null);
        }
        await serving;
        Assert.Contains("Checksum mismatch", _error.ToString());
    }

    [Theory]
    [InlineData("frobnicate")]
    [InlineData("--ReleaseChannel:ManifestUrl=http://example.com/manifest.json")]
    public async Task An_unknown_verb_or_a_refused_setting_exits_1_with_a_message(string argument)
    {
        Assert.Equal(0, await Setup());
        Assert.Equal(1, await Run(null, argument));
        Assert.NotEmpty(_error.ToString());
    }

    [Fact]
    public async Task The_host_resolves_the_control_plane_stores_not_the_null_defaults()
    {
        Assert.Equal(0, await Setup());
        using var host = Program.CreateHostBuilder([]).Build();
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;
        Assert.IsType<HttpExecutionEventStore>(services.GetRequiredService<IExecutionEventStore>());
        Assert.IsType<RemoteExecutionRepository>(services.GetRequiredService<IExecutionRepository>());
        Assert.IsType<RemoteExecutionCoordinationCatalog>(services.GetRequiredService<IExecutionCoordinationCatalog>());
        Assert.IsType<RemoteExecutionUnitOfWork>(services.GetRequiredService<IUnitOfWork>());
        Assert.IsType<HttpExecutionClaimService>(services.GetRequiredService<IExecutionClaimService>());
        Assert.IsType<PreclaimedResourceAllocator>(services.GetRequiredService<IResourceAllocator>());
        Assert.IsType<PreclaimedResourceSelectionService>(services.GetRequiredService<IResourceSelectionService>());
        Assert.IsType<ControlPlaneCredentialResolver>(services.GetRequiredService<ICredentialResolver>());
        Assert.IsType<HttpExecutionReportingService>(services.GetRequiredService<IExecutionReportingService>());
    }
}
