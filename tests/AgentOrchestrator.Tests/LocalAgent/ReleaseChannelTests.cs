using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AgentOrchestrator.Contracts.LocalAgents;
using AgentOrchestrator.ExecutionPlane.Scheduling;
using AgentOrchestrator.LocalAgent;
using AgentOrchestrator.LocalAgent.ReleaseChannel;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.Tests.LocalAgent;

/// <summary>`update`, the host's release check and auto-update against a served release: a manifest and a tar.gz holding a newer binary.</summary>
public sealed class ReleaseChannelTests : IDisposable
{
    private const string ManifestUrl = "http://127.0.0.1:5191/release/manifest.json";
    private readonly string _root = Directory.CreateTempSubdirectory("ao-release-tests-").FullName;
    private readonly string _executable;

    public ReleaseChannelTests()
    {
        _executable = Path.Combine(_root, "ao-local-agent");
        File.WriteAllText(_executable, "installed binary");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData("0.1.0", true, 0, "Updated to 99.0.0", "99.0.0 binary")]
    [InlineData("99.0.0", true, 0, "Already running the latest version (99.0.0)", "installed binary")]
    [InlineData("0.1.0", false, 1, "no artifact for this machine's platform", "installed binary")]
    public async Task Update_installs_a_newer_release_once_confirmed_and_otherwise_leaves_the_binary(
        string current, bool forThisMachine, int exitCode, string message, string binary)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // A runtime identifier that never matches this machine leaves the manifest with no usable
        // artifact.
        using var client = new HttpClient(new Release(forThisMachine ? RuntimeInformation.RuntimeIdentifier : "other-os-x64"));

        // The reader answers "y" to the confirmation prompt; with the latest version already
        // installed, the prompt is never reached.
        var code = await UpdateCommand.RunCoreAsync([], output, error, client, new ReleaseChannelOptions { ManifestUrl = ManifestUrl },
            interactive: true, new StringReader("y\n"), _executable, current, isWindows: false);

        Assert.Equal(exitCode, code);
        Assert.Contains(message, output.ToString() + error);
        Assert.Equal(binary, File.ReadAllText(_executable));
    }

    [Fact]
    public async Task The_host_warns_that_the_release_channel_has_another_version()
    {
        var logger = new Logs<ReleaseUpdateCheckHostedService>();
        using var checker = new ReleaseUpdateCheckHostedService(new Clients(new Release(RuntimeInformation.RuntimeIdentifier)),
            Options.Create(new ReleaseChannelOptions { ManifestUrl = ManifestUrl }), logger);

        await checker.StartAsync(CancellationToken.None);
        // Polls for up to 200 × 50 ms = 10 seconds, because the check runs in the background after
        // StartAsync returns.
        for (var i = 0; i < 200 && logger.Messages.IsEmpty; i++)
            await Task.Delay(50);
        await checker.StopAsync(CancellationToken.None);

        // Assert.Single also requires that exactly one message was logged.
        Assert.Contains($"running Local Agent {LocalAgentVersion.Current}, which differs from the release channel's 99.0.0", Assert.Single(logger.Messages));
    }

    [Fact]
    public async Task Auto_update_waits_until_no_execution_runs_then_installs_and_stops_the_host()
    {
        var idle = new IdleSignal(_executable);
        var lifetime = new Lifetime();
        using var service = new AutoUpdateHostedService(new Clients(new Release(RuntimeInformation.RuntimeIdentifier)),
            Options.Create(new ReleaseChannelOptions { ManifestUrl = ManifestUrl, AutoUpdate = true }), idle, lifetime,
            NullLogger<AutoUpdateHostedService>.Instance) { ExecutablePath = _executable };

        await service.StartAsync(CancellationToken.None);
        // The service ends on its own once it has installed the release and asked the host to
        // stop; the timeout keeps a hung loop from stalling the test run.
        await service.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(30));

        // Busy at the first look, idle at the second; nothing was installed before it was idle, and claiming stays suspended.
        Assert.Equal(["installed binary", "installed binary"], idle.BinaryWhenLooked);
        Assert.Equal(1, idle.Suspensions);
        Assert.Equal("99.0.0 binary", File.ReadAllText(_executable));
        Assert.True(lifetime.StopRequested);
    }

    /// <summary>Serves the manifest (its one artifact keyed by <paramref name="rid"/>) and the archive it names.</summary>
    private sealed class Release(string rid) : HttpMessageHandler
    {
        private readonly byte[] _archive = Archive("99.0.0 binary");

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Resolving against the request URI puts the archive beside the manifest; every
            // request for any other URI gets the manifest.
            var archiveUrl = new Uri(request.RequestUri!, "ao-local-agent.tar.gz");
            HttpContent content = request.RequestUri == archiveUrl ? new ByteArrayContent(_archive) : new StringContent(JsonSerializer.Serialize(
                new ReleaseManifest("99.0.0", DateTimeOffset.UtcNow, new Dictionary<string, ReleaseManifestArtifact>
                {
                    [rid] = new(archiveUrl.ToString(), Convert.ToHexStringLower(SHA256.HashData(_archive))),
                }), JsonSerializerOptions.Web));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }

        private static byte[] Archive(string binary)
        {
            using var buffer = new MemoryStream();
            // The using block must end before ToArray so the tar and gzip streams flush their
            // trailers; leaveOpen keeps the buffer readable after that.
            using (var tar = new TarWriter(new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true)))
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "ao-local-agent") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(binary)) });
            return buffer.ToArray();
        }
    }

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// Clients created from the factory share one handler, so disposing a client must not
        /// dispose it.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>Busy at the first look, idle after; notes what the executable held at each look.</summary>
    private sealed class IdleSignal(string executable) : IExecutionIdleSignal, IDisposable
    {
        public List<string> BinaryWhenLooked { get; } = [];
        public int Suspensions { get; private set; }

        public bool IsIdle
        {
            get
            {
                BinaryWhenLooked.Add(File.ReadAllText(executable));
                // The first look returns false because the count is 1, and every later look
                // returns true.
                return BinaryWhenLooked.Count > 1;
            }
        }

        public IDisposable SuspendClaiming()
        {
            Suspensions++;
            return this;
        }

        /// <summary>
        /// Disposing the handle releases the suspension, so the count shows whether the service
        /// released it.
        /// </summary>
        public void Dispose() => Suspensions--;
    }

    private sealed class Lifetime : IHostApplicationLifetime
    {
        public bool StopRequested { get; private set; }
        /// <summary>
        /// Default tokens never cancel.
        /// </summary>
        public CancellationToken ApplicationStarted => default;
        public CancellationToken ApplicationStopping => default;
        public CancellationToken ApplicationStopped => default;
        public void StopApplication() => StopRequested = true;
    }

    private sealed class Logs<T> : ILogger<T>
    {
        public ConcurrentQueue<string> Messages { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Messages.Enqueue(formatter(state, exception));
    }
}
